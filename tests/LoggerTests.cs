/*
 * Checks that the logger filters by level and that LogException walks the inner-exception chain.
 * Each test writes to its own temporary file and reads it back before deleting it.
 */
using System;
using System.IO;
using Xunit;

namespace SetVistaPermissions.Tests
{
public class LoggerTests
{
    [Fact]
    public void LogWritesAtOrBelowItsLevelOnly()
    {
        string path = Path.GetTempFileName();
        Logger log = new Logger(path, LogLevel.Warn);
        // The logger drops this line: Info ranks above Warn, so the call returns before writing.
        log.Log(LogLevel.Info, "too detailed");
        log.Log(LogLevel.Warn, "at the level");
        string text = File.ReadAllText(path);
        File.Delete(path);
        Assert.DoesNotContain("too detailed", text);
        Assert.Contains("[Warn] at the level", text);
    }

    [Fact]
    public void LogExceptionWritesInnerExceptionMessage()
    {
        string path = Path.GetTempFileName();
        Exception ex = new ActionFailedException(ActionFailedException.Reason.UnhandledException, "outer",
                                                 new InvalidOperationException("inner cause"));
        // These exceptions were never thrown, so their StackTrace is null and no Debug lines are
        // written.
        WindowsUtils.LogException(new Logger(path, LogLevel.Error), ex);
        string text = File.ReadAllText(path);
        File.Delete(path);
        Assert.Contains("[Error] SetVistaPermissions.ActionFailedException (UnhandledException): outer", text);
        Assert.Contains("[Error] System.InvalidOperationException: inner cause", text);
    }
}
}
