using System;
using System.Configuration;
using System.Diagnostics;

namespace IpCameraViewer.Properties
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0")]
        public long CameraId
        {
            get { return (long)this["CameraId"]; }
            set { this["CameraId"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        public DateTime InstallationDate
        {
            get { return (DateTime)this["InstallationDate"]; }
            set { this["InstallationDate"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string LicenseCode
        {
            get { return (string)this["LicenseCode"]; }
            set { this["LicenseCode"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0")]
        public int UIMode
        {
            get { return (int)this["UIMode"]; }
            set { this["UIMode"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0")]
        public long SelectedCameraId
        {
            get { return (long)this["SelectedCameraId"]; }
            set { this["SelectedCameraId"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("-1")]
        public int SoundVolume
        {
            get { return (int)this["SoundVolume"]; }
            set { this["SoundVolume"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("1.0")]
        public double PlaybackSpeed
        {
            get { return (double)this["PlaybackSpeed"]; }
            set { this["PlaybackSpeed"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0")]
        public int Page
        {
            get { return (int)this["Page"]; }
            set { this["Page"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string RecordedCameras
        {
            get { return (string)this["RecordedCameras"]; }
            set { this["RecordedCameras"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get { return (bool)this["UpgradeRequired"]; }
            set { this["UpgradeRequired"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string InstanceId
        {
            get { return (string)this["InstanceId"]; }
            set { this["InstanceId"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string CloudToken
        {
            get { return (string)this["CloudToken"]; }
            set { this["CloudToken"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool SoundOnTiles
        {
            get { return (bool)this["SoundOnTiles"]; }
            set { this["SoundOnTiles"] = value; }
        }
    }
}
