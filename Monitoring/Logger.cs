/*
 * Wraps one log4net logger named "LOGGER", which the static constructor fetches and then
 * configures from an XML file next to the entry assembly. Error(string) swallows any exception the
 * log call raises. The exception overloads pass the exception straight to log4net.
 */
using System;
using System.IO;
using System.Reflection;

namespace Monitoring
{
    public static class Logger
    {
        private static log4net.ILog log;

        static Logger()
        {
            log = log4net.LogManager.GetLogger("LOGGER");
            InitLogger();
        }

        public static log4net.ILog Log => log;

        public static void InitLogger()
        {
            try
            {
                // The config path is the entry assembly's full path plus ".Config", e.g.
                // "C:\app\Foo.exe" becomes "C:\app\Foo.exe.Config". The file is watched for
                // changes, and any failure prints only the stack trace to the console.
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Assembly.GetEntryAssembly().Location + ".Config"));
            }
            catch (Exception ex) { Console.WriteLine(ex.StackTrace); }
        }

        public static void Message(string msg)
        {
        }

        public static void Info(string message)
        {
        }

        public static void Warning(string message)
        {
        }

        public static void Error(string errorMessage)
        {
            try
            {
                Log.Error(errorMessage);
            }
            catch (Exception) { }
        }

        public static void Error(Exception x)
        {
            Log.Error(x);
        }

        public static void Fatal(Exception x)
        {
            Log.Fatal(x);
        }


        public static void DebugOut(string message)
        {
            Message(message);
        }
    }
}
