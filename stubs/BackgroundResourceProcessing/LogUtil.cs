// Replacement of the background-resource mod: its log, written through one sink object (the add-on patches the sink to
// move calls from other threads onto the main thread).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BackgroundResourceProcessing
{
    public static class LogUtil
    {
        /// <summary>Writes to the engine's log.</summary>
        public class UnityLogSink
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public void Log(string message) { Debug.Log(message); }
            [MethodImpl(MethodImplOptions.NoInlining)] public void Warn(string message) { Debug.LogWarning(message); }
            [MethodImpl(MethodImplOptions.NoInlining)] public void Error(string message) { Debug.LogError(message); }
        }

        static readonly UnityLogSink Sink = new UnityLogSink();
        public static void Log(string message) => Sink.Log("[BackgroundResourceProcessing] " + message);
        public static void Warn(string message) => Sink.Warn("[BackgroundResourceProcessing] " + message);
        public static void Error(string message) => Sink.Error("[BackgroundResourceProcessing] " + message);
    }
}
