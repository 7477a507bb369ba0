/*
 * Checks the process-wide file logger. One test checks level filtering against the INFO level set
 * by the shared environment, and that the log file sits under the settings folder. The other
 * writes a message while a directory blocks the file's path, then checks that the message still
 * reaches the file, in order, once the path is restored.
 */
namespace DMCStack.Tests
{
    using System;
    using System.IO;
    using System.Threading;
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

            // WARNING ranks at or below the configured INFO level and DEBUG above it, so only the
            // first of these two should appear.
            FileLogger.Instance.Log(LogLevel.WARNING, below);
            FileLogger.Instance.Log(LogLevel.DEBUG, above);
            FileLogger.Instance.Log(LogLevel.INFO, "{0}", at);

            // The INFO message is written last, so once it shows up the two earlier calls have had
            // their chance to land.
            string log = TestEnvironment.WaitForLog(at);
            Assert.StartsWith(TestEnvironment.Folder, FileLogger.Instance.LogFile);
            Assert.Contains("WARNING " + below, log);
            Assert.DoesNotContain(above, log);
        }

        [Fact]
        public void KeepsTheTextWhileTheLogFileCannotBeWritten()
        {
            string file = FileLogger.Instance.LogFile, aside = file + ".aside";
            string before = "before-" + Guid.NewGuid(), kept = "kept-" + Guid.NewGuid(), after = "after-" + Guid.NewGuid();
            FileLogger.Instance.Log(LogLevel.INFO, before);
            TestEnvironment.WaitForLog(before);
            // Moving the file aside and putting a directory at its path makes writes fail without
            // losing what was already logged.
            File.Move(file, aside);
            Directory.CreateDirectory(file);

            FileLogger.Instance.Log(LogLevel.INFO, kept);
            // Gives the logger time to try the write and fail before the path is restored.
            Thread.Sleep(500);
            Directory.Delete(file);
            File.Move(aside, file);
            FileLogger.Instance.Log(LogLevel.INFO, after);

            string log = TestEnvironment.WaitForLog(after);
            // kept must sit strictly between before and after, so it was held and written later
            // rather than dropped.
            Assert.InRange(log.IndexOf(kept), log.IndexOf(before) + 1, log.IndexOf(after) - 1);
        }
    }
}
