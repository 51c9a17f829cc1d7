// Replacement for Jotunn's logger and GUI input block: log lines go to the console and are kept
// in Logger.Lines; BlockInput records whether game input is blocked.
using System.Collections.Generic;

namespace Jotunn
{
    public static class Logger
    {
        public static readonly List<string> Lines = new();

        public static void LogInfo(object data)
        {
            Lines.Add(data?.ToString());
            System.Console.WriteLine("[Info] " + data);
        }
    }
}

namespace Jotunn.Managers
{
    public static class GUIManager
    {
        public static bool InputBlocked { get; private set; }

        public static void BlockInput(bool state) => InputBlocked = state;
    }
}
