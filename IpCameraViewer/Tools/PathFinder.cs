using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Threading;

namespace IpCameraViewer.Tools
{
    public class PathFinder
    {
        private PathFinder()
        {
        }

        /// <summary>
        /// Probes every enabled vendor pattern in parallel against one host. Returns the first
        /// camera that answers OK or asks for a login, or null when all fail or ct is cancelled.
        /// </summary>
        public static CameraProperties DefineCameraProperties(string cameraIp, int cameraPort, CancellationToken ct)
        {
            CheckVendorsFile();
            
            XDocument xdoc = XDocument.Load(Const.VendorsFilePath);
            // Any IsEnabled text except "False" counts as enabled; each vendor needs MJPEG,
            // IsEnabled and Name elements.
            var enabledVendors = from el in xdoc.Element("Vendors").Elements("Vendor")
                                 where ((string)el.Element("MJPEG").Value) != null && el.Element("IsEnabled").Value != "False"
                                 select el;

            IList<Task<CameraProperties>> tasks = new List<Task<CameraProperties>>();
            try
            {
                // Raises the per-host connection limit to the vendor count so parallel probes to
                // one camera are not queued behind the default limit. A failure to set it is
                // ignored.
                System.Net.ServicePointManager.DefaultConnectionLimit = xdoc.Element("Vendors").Elements("Vendor").Count();
            }
            catch{
            }

            enabledVendors.ToList().ForEach((el) => {
            
                string pathTryout = el.Element("MJPEG").Value.Replace(
                    "[CAMERA_HOST]",
                    cameraIp + (cameraPort == 0 ? "" : ":" + cameraPort)
                    );
                string cameraType = el.Element("Name").Value;
                tasks.Add(
                    Task.Factory.StartNew<CameraProperties>(new Func<CameraProperties>(() =>
                    {
                        return CheckProperties(pathTryout, cameraIp, cameraType);
                    }), ct)
                );
            });

            // Polls once a second. Successes are scanned before checking completion, so a probe
            // that finished in the last interval is still returned. Among finished probes,
            // vendor-file order wins, not finish order.
            while (true)
            {
                bool isCompleted = false;
                bool isCancellationRequested = false;
                try
                {
                    isCompleted = Task.WaitAll(tasks.ToArray(), 1000, ct);
                    isCancellationRequested = ct.IsCancellationRequested;
                }
                catch (OperationCanceledException ex)
                {
                    isCancellationRequested = true;
                    Console.WriteLine("Error waiting: " + ex.StackTrace);
                }

                if (isCancellationRequested)
                {
                    break;
                }

                foreach (var task in tasks)
                {
                    if (task.Status == TaskStatus.RanToCompletion && task.Result != null && (task.Result.PathStatus == Const.PathStatus.Ok || task.Result.PathStatus == Const.PathStatus.AuthenticationRequired))
                    {
                        return task.Result;
                    }
                }

                if (isCompleted)
                {
                    break;
                }
            }

            return null;
        }

        public static void CheckVendorsFile()
        {
            FileInfo f = new FileInfo(Const.VendorsFilePath);
            if (!f.Exists)
            {
                throw new Exception(String.Format("Unable to find configuration file \"{0}\"", Const.VendorsFilePath));
            }
        }

        private static CameraProperties CheckProperties(string pathTryout, string cameraName, string cameraType)
        {
            // The IP is stored as the name.
            CameraProperties ret = new CameraProperties { Path = pathTryout, Name = cameraName, Type = cameraType};
            try
            {
                System.Net.HttpStatusCode statusCode = MediaUtils.RemoteUrlExists(ret);
                switch (statusCode)
                {
                    case HttpStatusCode.OK:
                        ret.PathStatus = Const.PathStatus.Ok;
                        break;
                    case HttpStatusCode.Forbidden:
                        ret.PathStatus = Const.PathStatus.AuthenticationRequired;
                        break;
                    default:
                        ret.PathStatus = Const.PathStatus.NotFound;
                        break;
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException for error statuses, so a 401 arrives here and is
                // recognised only from the message text; every other failure counts as NotFound.
                if (ex.Message.Contains("401"))
                {
                    ret.PathStatus = Const.PathStatus.AuthenticationRequired;
                }
                else if (ex.Message.Contains("404"))
                {
                    ret.PathStatus = Const.PathStatus.NotFound;
                }
                else
                {
                    ret.PathStatus = Const.PathStatus.NotFound;
                }
            }
            catch (Exception)
            {
                ret.PathStatus = Const.PathStatus.NotFound;
            }

            return ret;
        }
    }
}
