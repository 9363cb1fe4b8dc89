/*
 * Gathers host details: OS, GPU and processor strings come from WMI queries in root\CIMV2, and RAM
 * figures come from ComputerInfo. GetSystemComponent does all WMI work, keeping one
 * ManagementObjectSearcher per WMI class in a shared static dictionary and returning a property of
 * the first object found. The OS, GPU and processor helpers build on it, and their errors are
 * logged through Logger and turn into empty strings. Total RAM is computed once and kept in a
 * static field, while available RAM is read fresh on each call.
 */
using System;
using System.Management;
using Microsoft.VisualBasic.Devices;
using System.Collections.Generic;

namespace Monitoring
{
    public class Tools
    {
        /// <summary>
        /// Cached total RAM in MB, where 0 means not yet computed.
        /// </summary>
        private static int _pcRamMb;
        /// <summary>
        /// Keyed by WMI class name, so each searcher is built once and reused by later calls for
        /// that class.
        /// </summary>
        private static IDictionary<string, ManagementObjectSearcher> _managementObjectSearcherDictionary = new Dictionary<string, ManagementObjectSearcher>();

        /// <summary>
        /// Only a private constructor exists, so the class is used purely through its static
        /// members.
        /// </summary>
        private Tools()
        {
        }

        public static string GetOperationSystemName()
        {
            var osName = string.Empty;

            try
            {
                // Each part is read from the first Win32_OperatingSystem object, joined as
                // "Caption, Version, OSArchitecture". Because GetSystemComponent returns an empty
                // string on failure, a missing part leaves an empty piece between the commas.
                osName += GetSystemComponent("Win32_OperatingSystem", "Caption");
                osName += ", ";
                osName += GetSystemComponent("Win32_OperatingSystem", "Version");
                osName += ", ";
                osName += GetSystemComponent("Win32_OperatingSystem", "OSArchitecture");
            }
            catch (Exception x)
            {
                Logger.Error(x);
            }

            return osName;
        }

        public static string GetGpuDetails()
        {
            var gpus = string.Empty;

            try
            {
                // Only the first video controller's name is returned, because GetSystemComponent
                // stops at the first object.
                gpus += GetSystemComponent("Win32_VideoController", "Name");
            }
            catch (Exception x)
            {
                Logger.Error(x);
            }

            return gpus;
        }

        public static string GetProcessorName()
        {
            try
            {
                return GetSystemComponent("Win32_Processor", "Name");
            }
            catch (Exception x)
            {
                Logger.Error(x);
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps Environment.OSVersion platform and version numbers to a Windows name. When no case
        /// matches, osName stays "" and that empty string is returned. For example, Win32NT 6.1
        /// gives "7", and major 6 with minor 3 or higher gives "8.1".
        /// </summary>
        public static string GetOperationSystemName_old()
        {

            var osName = "";
            var os = Environment.OSVersion;
            var osVersion = os.Version;

            switch (os.Platform)
            {
                case PlatformID.Win32Windows:
                    switch (osVersion.Minor)
                    {
                        case 0:
                            osName = "95";
                            break;
                        case 10:
                            if (osVersion.Revision.ToString() == "2222A")
                                osName = "98SE";
                            else
                                osName = "98";
                            break;
                        case 90:
                            osName = "Me";
                            break;
                    }
                    break;
                case PlatformID.Win32NT:
                    switch (osVersion.Major)
                    {
                        case 3:
                            osName = "NT 3.51";
                            break;
                        case 4:
                            osName = "NT 4.0";
                            break;
                        case 5:
                            if (osVersion.Minor == 0)
                                osName = "2000";
                            else
                                osName = "XP";
                            break;
                        case 6:
                            if (osVersion.Minor == 0)
                                osName = "Vista";
                            else if (osVersion.Minor == 1)
                                osName = "7";
                            else if (osVersion.Minor == 2)
                                osName = "8";
                            else
                                osName = "8.1";
                            break;
                        case 10:
                            osName = "10";
                            break;
                    }
                    break;
            }

            if (osName != "")
            {
                osName = "Windows " + osName;
                if (os.ServicePack != "")
                {
                    osName += " " + os.ServicePack;
                }

                // The result takes the form "Windows <name> [service pack] <bits>-bit (<OSVersion
                // text>)".
                osName += " " + (Environment.Is64BitOperatingSystem ? 64 : 32) + "-bit";
                osName += " (" + os + ")";
            }

            return osName;
        }

        public static int GetTotalRamGb()
        {
            // Rounds to the nearest GB, e.g. 16301 MB gives 15.92 + 0.5 = 16.42, which converts to
            // 16.
            return Convert.ToInt32(GetTotalRamMb() / 1024.0 + 0.5);
        }

        public static int GetTotalRamMb()
        {
            // If the computed value is itself 0, the check fails again and the value is recomputed
            // on every call.
            if (_pcRamMb == 0)
            {
                // Bytes are divided by 1024² to get MB, e.g. 17179869184 bytes gives 16384.0 + 0.5
                // = 16384.5. Convert.ToInt32 rounds that half to even, giving 16384.
                _pcRamMb = Convert.ToInt32(
                    new ComputerInfo().TotalPhysicalMemory / Math.Pow(1024, 2) + 0.5);
            }


            return _pcRamMb;
        }

        public static int GetAvailableRamMb()
        {
            // Not cached, since available memory changes between calls.
            var amountInBytes = new ComputerInfo().AvailablePhysicalMemory;
            var amountInMb = Convert.ToInt32(amountInBytes / Math.Pow(1024, 2) + 0.5);
            return amountInMb;
        }

        public static string GetSystemComponent(string hwclass, string syntax)
        {
            try
            {
                ManagementObjectSearcher mos = null;
                // The first call for a class builds a "SELECT * FROM <class>" query and stores it.
                // mos.Get() still runs the query on every call.
                if (! _managementObjectSearcherDictionary.ContainsKey(hwclass))
                {
                    mos = new ManagementObjectSearcher("root\\CIMV2",
                        "SELECT * FROM " + hwclass);
                    _managementObjectSearcherDictionary.Add(hwclass, mos);
                }
                else
                {
                    mos = _managementObjectSearcherDictionary[hwclass];
                }

                // Returns from the first object only. A null property converts to an empty string,
                // and a query with no objects falls through to the empty string below.
                foreach (var o in mos.Get())
                {
                    var mo = (ManagementObject)o;
                    return Convert.ToString(mo[syntax]);
                }
            }
            catch (Exception x)
            {
                // Failures are logged here and reported as an empty string, so callers cannot tell
                // an error apart from an empty value.
                Logger.Error(x);
            }

            return string.Empty;
        }
    }
}
