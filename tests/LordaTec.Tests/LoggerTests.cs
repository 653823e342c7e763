using LordaTec.Helpers;

namespace LordaTec.Tests;

public class LoggerTests
{
    [Fact]
    public void Log_AppendsATaggedLineToTheAppLog()
    {
        var marker = Guid.NewGuid().ToString("N");
        Logger.Log("Prueba", "línea " + marker);

        Assert.EndsWith(Path.Combine("LordaTec", "app.log"), Logger.GetLogPath());
        using var stream = new FileStream(Logger.GetLogPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var text = new StreamReader(stream).ReadToEnd();
        Assert.Matches(@"\[\d\d:\d\d:\d\d\.\d{3}\] \[Prueba\] línea " + marker, text);
    }
}
