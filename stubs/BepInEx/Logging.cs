// Stand-in for BepInEx.Logging: a log source whose lines go to stdout and BepInEx/LogOutput.log,
// in BepInEx's "[Level  :Source] text" form.
namespace BepInEx.Logging;

public enum LogLevel
{
    Error = 2,
    Warning = 4,
    Info = 16,
}

public partial class ManualLogSource
{
    private static readonly object Gate = new();

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    /// <summary>BepInEx/LogOutput.log of the game folder the loader started in.</summary>
    internal static string OutputPath;

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        var line = $"[{level,-7}:{SourceName,10}] {data}";
        lock (Gate)
        {
            Console.WriteLine(line);
            if (OutputPath != null) File.AppendAllText(OutputPath, line + Environment.NewLine);
        }
    }

    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void LogError(object data) => Log(LogLevel.Error, data);
}
