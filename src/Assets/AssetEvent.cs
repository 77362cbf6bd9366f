/*
 * Records one lifecycle event of an asset: its kind, when it happened, and the restart counter at
 * that moment.
 */
using System;

namespace EvreNia.Assets
{
    public enum AssetEventType
    {
        Start,
        HelpRequested,
        DefaultConfigRequested,
        Stop,
        Restart
    }

    public class AssetEvent
    {
        public AssetEventType EventType { get; set; }
        public DateTime EventTime { get; set; }
        public int RestartCount { get; set; }
    }
}
