using System.Linq;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Monitoring;
using Xunit;

namespace IpCameraViewer.Tests
{
    public class MonitoringTests
    {
        [Fact]
        public void LoggerWritesErrorsThroughLog4NetAndDropsInfo()
        {
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(Logger.Log.Logger.Repository, appender);

            Logger.Info("not kept");
            Logger.Error("camera 7 lost its stream");
            Logger.Fatal(new System.InvalidOperationException("disk full"));

            LoggingEvent[] events = appender.GetEvents();
            Assert.Equal(2, events.Length);
            Assert.Equal(Level.Error, events[0].Level);
            Assert.Equal("camera 7 lost its stream", events[0].RenderedMessage);
            Assert.Equal(Level.Fatal, events[1].Level);
            Assert.Contains("disk full", events[1].RenderedMessage);
        }
    }
}
