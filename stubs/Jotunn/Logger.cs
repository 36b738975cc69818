// Plain stand-in for Jotunn's Logger, written from the plug-in's calls: it writes to the console.
using System;

namespace Jotunn
{
    public static partial class Logger
    {
        public static void LogDebug(object data) => System.Console.WriteLine("[Debug  :Jotunn] " + data);
        public static void LogInfo(object data) => System.Console.WriteLine("[Info   :Jotunn] " + data);
        public static void LogWarning(object data) => System.Console.WriteLine("[Warning:Jotunn] " + data);
        public static void LogError(object data) => System.Console.WriteLine("[Error  :Jotunn] " + data);
    }
}
