/*
 * The contract for the process behind a running asset. It exposes process figures as strings and
 * raises events for log lines typed by RunningAsset.LogFeedbackType, for an integer on exit, for
 * an error string and for start. It also offers calls to run, stop and wait for exit.
 */
using Docker.DotNet.Models;
using System;

namespace EvreNia.Assets
{

    public interface IAssetProcess
    {
        // Info
        string StartTime { get; }
        string PagedMemorySize { get; }
        string TotalProcessorTime { get; }
        string Threads { get; }
        string Responding { get; }
        string MachineName { get; }
        string UserProcessorTime { get; }
        string ExitTime { get; }

        // Process handling events
        event Action<RunningAsset.LogFeedbackType, string> Log;
        event Action<int> onProcessExit;
        event Action<string> onProcessError;
        event Action onProcessStart;

        // Process handling functions
        void Run();
        void Stop();
        void WaitForExit();
    }
}
