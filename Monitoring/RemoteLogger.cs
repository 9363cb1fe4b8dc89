/*
 * Sends log entries to a remote HTTP endpoint as form posts tagged with a type and the product
 * version. Info is never throttled. Warning and the throttled Error paths share one timestamp, so
 * a send by any of them blocks the others for ten minutes. Message cleans the text and posts it on
 * a background worker, swallowing failures of the post. The version string is built from the
 * executing assembly's file and cached.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Reflection;
using System.Web;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;

namespace Monitoring
{
    public static class RemoteLogger
    {
        public static String URL_LOGGER = "https://logger.example/services/logger.php";  
        public const int LOG_SEND_DELAY_MINUTES = 10;  
        public const int MAX_MESSAGE_LENGTH = 256;  
  
        /// <summary>
        /// Shared by Warning and every throttled Error call. MinValue lets the first such call pass
        /// the ten-minute check.
        /// </summary>
        private static DateTime _lastSendDateTime = DateTime.MinValue;
        private static String _version = String.Empty;

        /// <summary>
        /// UploadValues sends the pairs as a form-encoded POST and returns the raw response body.
        /// The client is disposed right after.
        /// </summary>
        public static byte[] Post(string uri, NameValueCollection pairs)
        {  
            byte[] response = null;  
            using (WebClient client = new WebClient())  
            {  
                response = client.UploadValues(uri, pairs);
            }  
            return response;  
        }  
  
        public static void Info(String message)
        {  
            Message("info", message);  
        }
  
        public static void Warning(String message)
        {  
            // A call 5 minutes after the last send is dropped, while a call 10 or more minutes
            // after it is sent.
            if ((DateTime.Now - _lastSendDateTime).TotalMinutes >= LOG_SEND_DELAY_MINUTES)
            {  
                _lastSendDateTime = DateTime.Now;  
                Message("warning", message);  
            }  
        }  
  
        public static void Error(String message)
        {  
            if ((DateTime.Now - _lastSendDateTime).TotalMinutes >= LOG_SEND_DELAY_MINUTES)
            {  
                _lastSendDateTime = DateTime.Now;  
                Message("error", message);  
            }  
        }  

        public static void Error(Exception x)
        {
            Error(x, true);
        }
  
        public static void Error(Exception x, bool checkTime)
        {
            Error(x.Message, x, checkTime);
        }
  
        public static void Error(String type, Exception x, bool checkTime)
        {  
            if (x != null)  
            {  
                // With checkTime false the throttle is skipped, but the timestamp is still reset,
                // so later throttled calls wait ten minutes from now.
                if (!checkTime || (DateTime.Now - _lastSendDateTime).TotalMinutes >= LOG_SEND_DELAY_MINUTES)
                {  
                    try  
                    {
                        _lastSendDateTime = DateTime.Now;  
                        // The stack trace is null for an exception that was never thrown. Message
                        // then returns without posting, although the timestamp was already set.
                        Message("error", x.StackTrace == null ? null : type + Environment.NewLine + x.StackTrace);
                    }  
                    catch  
                    {
                        // ignored
                    }  
                }  
            }  
        }  
  
        public static void Message(String type, String message)
        {
            if (message == null) return;
	
            // Single and double quotes become spaces and the rest is HTML-encoded before the
            // worker lambda captures it.
            message = HttpUtility.HtmlEncode(message.Replace('\'', ' ').Replace('"', ' '));
  
            try  
            {  
                // The post runs on a thread-pool thread, so the caller is not held up by the
                // network call.
                BackgroundWorker backgroundWorker = new BackgroundWorker();  
                backgroundWorker.DoWork += (obj, args) =>  
                {  
                    try
                    {
                        NameValueCollection collection = new NameValueCollection
                        {
                            {"type", type},
                            {"message", message},
                            {"version", Version}
                        };     

                        Post(URL_LOGGER, collection);
                    }  
                    catch  
                    {
                        // ignored
                    }  
                    return;  
                };  
                backgroundWorker.RunWorkerAsync();  
            }  
            catch  
            {
                // ignored
            }  
        }  

        public static void DebugOut(Exception x)
        {
            DebugOut(x.StackTrace);
        }

        public static void DebugOut(String message)
        {
        }

        public static String Version
        {
            get
            {
                try
                {
                    // The value is cached after the first success. If the lookup throws, the empty
                    // string is returned and the next call tries again.
                    if (String.IsNullOrEmpty(_version))
                    {
                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                        // For product version 2.5.1 in a 64-bit process this gives "2.5.1 (x64)".
                        _version = $"{fileVersionInfo.ProductMajorPart}.{fileVersionInfo.ProductMinorPart}.{fileVersionInfo.ProductBuildPart} ({(Environment.Is64BitProcess ? "x64" : "x86")})";
                    }
                }
                catch (Exception)
                {
                }

                return _version;
            }
        }
    }  
}
