namespace DMCStack.Tests
{
    using System;
    using DMCStack.Utils;
    using Xunit;

    [Collection("DMCStack")]
    public class FileLoggerTests
    {
        [Fact]
        public void WritesMessagesAtOrBelowTheConfiguredLevelToTheSettingsFolder()
        {
            string below = "below-" + Guid.NewGuid();
            string above = "above-" + Guid.NewGuid();
            string at = "at-" + Guid.NewGuid();

            FileLogger.Instance.Log(LogLevel.WARNING, below);
            FileLogger.Instance.Log(LogLevel.DEBUG, above);
            FileLogger.Instance.Log(LogLevel.INFO, "{0}", at);

            string log = TestEnvironment.WaitForLog(at);
            Assert.StartsWith(TestEnvironment.Folder, FileLogger.Instance.LogFile);
            Assert.Contains("WARNING " + below, log);
            Assert.DoesNotContain(above, log);
        }
    }
}
