/*
 * Exception type carrying a readable reason for a failed write, plus plain counters for the final
 * summary.
 */
using System;

namespace IxtaTix
{
    /// <summary>Читаемая причина сбоя записи.</summary>
    public class WriteError : Exception
    {
        public WriteError(string message) : base(message) { }
    }

    /// <summary>Счётчики записи для итоговой сводки.</summary>
    public class WriteStats
    {
        public int Written, Ok, Cleared, Failed, NoParam;
    }
}
