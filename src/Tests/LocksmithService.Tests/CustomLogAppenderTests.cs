/*
 * Configures log4net from the CynoTo.exe.config beside the tests and logs an error whose message
 * and exception both contain CRLF. It then checks log/CynoTo.log, expecting the entry on one line
 * with each CRLF written as "__".
 */
using System;
using System.IO;
using log4net;
using log4net.Config;
using Xunit;

namespace LocksmithService.Tests
{
    public class CustomLogAppenderTests
    {
        [Fact]
        public void LineBreaksInMessageAndExceptionAreReplaced()
        {
            var repository = LogManager.GetRepository(typeof(CustomLogAppender).Assembly);
            XmlConfigurator.Configure(repository, new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CynoTo.exe.config")));
            // A new GUID marks this run's entry, so older lines in the log file cannot match.
            var marker = Guid.NewGuid().ToString();

            LogManager.GetLogger(typeof(CustomLogAppenderTests)).Error($"{marker}\r\nforged line", new Exception("first\r\nsecond"));

            var logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "CynoTo.log");
            // FileShare.ReadWrite lets the file be opened while the appender still holds it for
            // writing.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                var lines = reader.ReadToEnd().Split('\n');
                // Single requires exactly one line containing the marker.
                var line = Assert.Single(lines, l => l.Contains(marker));
                Assert.Contains($"{marker}__forged line", line);
                Assert.Contains("first__second", line);
            }
        }
    }
}
