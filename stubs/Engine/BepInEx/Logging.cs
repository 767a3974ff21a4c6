// Stand-in for BepInEx's log source (BepInEx.Logging.ManualLogSource): one console line per message,
// flushed at once, in BepInEx's "[Level  :Source] text" form.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);

    private void Write(string level, object data)
    {
        lock (Console.Out)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
            Console.Out.Flush();
        }
    }
}
