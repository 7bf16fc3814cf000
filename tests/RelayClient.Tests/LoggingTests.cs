/*
 * Initializes the logger with a structure id, writes one technical line and resets the id, then
 * expects that line, tagged with class and id, in today's log file.
 */
using RelayClient.Logger;

namespace RelayClient.Tests;

public class LoggingTests
{
    [Fact]
    public void Technical_IsWrittenWithPrefixTypeSourceAndStructureId()
    {
        AppLogger.Initialize("structure-9");
        AppLogger.Technical("log line under test");
        AppLogger.Initialize("");

        var logFile = Path.Combine(TestEnvironment.AppFolder, "logs", $"{DateTime.Now:yyyy-MM-dd}.log");
        Assert.Contains(File.ReadLines(logFile), line =>
            line.EndsWith("[   ] [Technical] [LoggingTests] [structure-9] log line under test"));
    }
}
