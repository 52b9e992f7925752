/*
 * Checks that the file logger writes information and warning entries, with the exception text, to
 * the day's log file and drops debug entries.
 */
using Microsoft.Extensions.Logging;
using TorreNex.Host.Install;

namespace TorreNex.Host.Tests;

public class FileLogTests
{
    [Fact]
    public void Production_logs_information_and_up_to_the_days_file()
    {
        using (var provider = new FileLoggerProvider())
        {
            var log = provider.CreateLogger("TorreNex.Test");
            log.LogInformation("Queue restored: {Count} waiting", 3);
            log.LogDebug("not kept");
            log.LogWarning(new IOException("disk"), "Couldn't save");
        }
        // The file is read only after the using block has disposed the provider. Its name comes
        // from the local date formatted as yyyyMMdd.
        var text = File.ReadAllText(Path.Combine(FileLoggerProvider.Folder, $"torrenex-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("INFO TorreNex.Test: Queue restored: 3 waiting", text);
        Assert.Contains("WARN TorreNex.Test: Couldn't save", text);
        Assert.Contains("System.IO.IOException: disk", text);
        Assert.DoesNotContain("not kept", text);
    }
}
