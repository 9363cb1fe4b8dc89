using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;

namespace IpCameraViewer.Tools
{
    public class CameraProperties
    {
        /// <summary>
        /// Reads one camera from the config file. Throws if the file is absent, if the Id matches
        /// zero or several cameras, or if Path is missing; other elements are optional and keep
        /// their defaults. PathStatus is Unknown because nothing has been probed yet.
        /// </summary>
        public static CameraProperties GetInstance(long cameraId)
        {
            FileInfo f = new FileInfo(Const.ConfigFilePath);
            if (f.Exists)
            {
                XDocument xdoc = XDocument.Load(Const.ConfigFilePath);
                XElement el = xdoc.GetElementById(cameraId);

                CameraProperties ret = new CameraProperties { Id = cameraId, PathStatus = Const.PathStatus.Unknown };
                
                if (el.Element("Name") != null)
                {
                    ret.Name = el.Element("Name").Value;
                }

                if (el.Element("Path") != null)
                {
                    ret.Path = el.Element("Path").Value;
                }
                else
                {
                    throw new Exception("config.xml is corrupted, 'Path' element is not found for camera id " + cameraId);
                }

                if (el.Element("Type") != null)
                {
                    ret.Type = el.Element("Type").Value;
                }

                if (el.Element("AuthLogin") != null)
                {
                    // Decryption only succeeds for the Windows user who saved the value.
                    ret.AuthLogin = MediaUtils.Decrypt(el.Element("AuthLogin").Value);
                }

                if (el.Element("AuthPassword") != null)
                {
                    ret.AuthPassword = MediaUtils.Decrypt(el.Element("AuthPassword").Value);
                }

                if (el.Element("Favorite") != null)
                {
                    // Only the text "1" counts as favourite; Save writes 1 or 0.
                    ret.Favorite = el.Element("Favorite").Value.Equals("1");
                }

                DateTime dt;
                // Written with culture-dependent ToString, so an unparsable value leaves
                // DateOfCreation at DateTime.MinValue, and an update then writes that value back.
                if (el.Element("DateTime") != null && DateTime.TryParse(el.Element("DateTime").Value, out dt))
                {
                    ret.DateOfCreation = dt;
                }

                return ret;
            }

            throw new Exception("File config.xml is not found.");
        }

        public void Remove()
        {
            XDocument xdoc = XDocument.Load(Const.ConfigFilePath);
            XElement el = xdoc.GetElementById(this.Id);

            el.Remove();

            xdoc.Save(Const.ConfigFilePath);
        }

        public void Save()
        {
            XDocument xdoc = null;
            // Id 0 means not yet stored. The new Id is milliseconds since Const.DateTimeZeroPoint,
            // e.g. 90 seconds after it gives 90000.
            if (Id == 0)
            {
                TimeSpan ts = DateTime.Now - Const.DateTimeZeroPoint;
                Id = (long)ts.TotalMilliseconds;
                XElement xcam = new XElement("Camera",
                    new XAttribute("Id", Id),
                    new XElement("Name", Name),
                    new XElement("Path", Path),
                    new XElement("Favorite", Favorite ? 1 : 0),
                    new XElement("DateTime", DateTime.Now.ToString()),
                    new XElement("AuthLogin", MediaUtils.Obfuscate(AuthLogin)),
                    new XElement("AuthPassword", MediaUtils.Obfuscate(AuthPassword)),
                    new XElement("Type", Type)
                    );

                DirectoryInfo dir = new DirectoryInfo(Const.ApplicationPath);
                FileInfo f = new FileInfo(Const.ConfigFilePath);
                if (!f.Exists)
                {
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }

                    xdoc = new XDocument(new XComment("Don't change machine code"), new XElement("Cameras", xcam));
                }
                else
                {
                    xdoc = XDocument.Load(Const.ConfigFilePath);
                    // New cameras go first under Cameras, ahead of older entries.
                    xdoc.Element("Cameras").AddFirst(xcam);
                }
            }
            else
            {
                xdoc = XDocument.Load(Const.ConfigFilePath);

                XElement xcam = xdoc.GetElementById(Id);
                // Name and Path elements must already exist. The other fields use SetElementValue,
                // which creates missing elements and removes one whose value is null, e.g. a login
                // that was never set.
                xcam.Element("Name").Value = Name;
                xcam.Element("Path").Value = Path;
                xcam.SetElementValue("Favorite", Favorite ? 1 : 0);
                xcam.SetElementValue("DateTime", DateOfCreation.ToString());
                xcam.SetElementValue("AuthLogin", MediaUtils.Obfuscate(AuthLogin));
                xcam.SetElementValue("AuthPassword", MediaUtils.Obfuscate(AuthPassword));
                xcam.SetElementValue("Type", Type);
            }

            xdoc.Save(Const.ConfigFilePath);
        }

        #region Properties

        public long Id { get; set; }

        public string Name { get; set; }

        public bool Favorite { get; set; }
        
        public string Path { get; set; }

        public string Type { get; set; }

        public string AuthLogin { get; set; }

        public string AuthPassword { get; set; }
        
        public DateTime DateOfCreation { get; set; }

        public Const.PathStatus PathStatus { get; set; }
        #endregion
    }
}
