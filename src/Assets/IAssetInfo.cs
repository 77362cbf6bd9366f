/*
 * A read-only view of an asset's identity, images and process figures. Apart from the Guid Id,
 * every value, including times and counts, is exposed as a string, so callers get text that is
 * ready to display rather than numbers.
 */
using System;

namespace EvreNia.Assets
{
    public interface IAssetInfo
    {
        Guid Id { get; }
        string Name { get; }
        string Family { get; }
        string Type { get; }
        string Status { get; }
        string StartTime { get; }
        string PagedMemorySize { get; }
        string TotalProcessorTime { get; }
        string Threads { get; }
        string Responding { get; }
        string MachineName { get; }
        string UserProcessorTime { get; }
        string ExitTime { get; }
        string BImage { get; }
        string CImage { get; }
    }
}
