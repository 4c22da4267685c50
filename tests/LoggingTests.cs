using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using ReaderTepl;
using Xunit;

namespace Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LoggerInfoReachesConfiguredTarget()
        {
            var target = new MemoryTarget { Layout = "${level}|${message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            LogManager.Configuration = config;

            Logging.Logger.Info("показания сняты");

            Assert.Contains("Info|показания сняты", target.Logs);
        }

        [Fact]
        public void EventsHistoryKeepsLastEventsOldestFirstAndSkipsRepeat()
        {
            var history = new EventsHistory(3);
            history.Info("1");
            history.Info("2");
            history.Info("2");
            Assert.Equal(new[] { "1", "2" }, history.Events.Select(e => e.Message));

            history.Warning("3");
            history.Error("4");
            history.Debug("5");
            Assert.Equal(new[] { "3", "4", "5" }, history.Events.Select(e => e.Message));
            history.Debug("5");
            Assert.Equal(new[] { "3", "4", "5" }, history.Events.Select(e => e.Message));
        }
    }
}
