using System.Runtime.CompilerServices;
using Jotunn;

namespace Jalnolor.Core
{
    // Thin wrapper so call sites read consistently as Log.Info / Log.Warn / Log.Error.
    internal static class Log
    {
        /// <summary>
        /// The Debug and Warning names differ from the Warn used in the type comment.
        /// </summary>
        internal static void Info(string message) => Jotunn.Logger.LogInfo(message);

        internal static void Debug(string message) => Jotunn.Logger.LogDebug(message);
        internal static void Warning(string message) => Jotunn.Logger.LogWarning(message);
        internal static void Error(string message) => Jotunn.Logger.LogError(message);
    }
}
