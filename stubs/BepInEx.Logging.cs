// Stand-in for BepInEx's logging: each log source writes every level to the console.
namespace BepInEx.Logging;

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
}

public class ManualLogSource(string sourceName)
{
    public void LogDebug(object data) => Console.WriteLine($"[Debug:{sourceName}] {data}");

    public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
}
