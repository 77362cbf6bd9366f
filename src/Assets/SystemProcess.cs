using static EvreNia.Assets.RunningAsset;
using Newtonsoft.Json;
using System.Diagnostics;

namespace EvreNia.Assets
{

    /// <summary>
    /// Wraps one System.Diagnostics.Process at a time; Run replaces it, and a stop or an exit
    /// disposes of it and sets it to null.
    /// </summary>
    public class SystemProcess : IAssetProcess, IDisposable
    {
        // Method used to track event handler
        private DataReceivedEventHandler _outputDataReceivedHandler;
        private DataReceivedEventHandler _errorDataReceivedHandler;
        private EventHandler _exitedHandler;//this is used because the handler is not detachable directly from the .Exited
                                            //so we need to keep a copy track of it
        public event Action<LogFeedbackType,string> Log;
        public event Action<int> onProcessExit;
        [Obsolete]
        public event Action<string> onProcessError;
        public event Action onProcessStart;

        /// <summary>
        /// Holds the exit time after the process object is gone, because the Exited handler
        /// disposes of it right after reading it.
        /// </summary>
        private DateTime? _storedExitTime = null;

        private bool outputConnected;
        /// <summary>
        /// Every metric getter checks IsProcessRunning first, because reading these properties on
        /// an exited or disposed process throws.
        /// </summary>
        public string StartTime { get
            {
                if(!IsProcessRunning())
                {
                    return ""; 
                }
                return process.StartTime.ToString(); 
            } }

        public string PagedMemorySize
        {
            get
            {
                if (!IsProcessRunning())
                {
                    return "";
                }
                return process.PagedMemorySize64.ToString(); }
        }

        public string TotalProcessorTime
        {
            get
            {
                if (!IsProcessRunning())
                {
                    return "";
                }
                return process.TotalProcessorTime.ToString(); }
        }

        public string Threads
        {
            get
            {
                if (!IsProcessRunning())
                {
                    return "";
                }
                return process.Threads.Count.ToString(); }
        }

        /// <summary>
        /// Unlike the other metrics, this returns "Not Running" rather than an empty string when
        /// there is no live process.
        /// </summary>
        public string Responding
        {
            get
            {
                if (!IsProcessRunning())
                {
                    return "Not Running";
                }
                return process.Responding.ToString(); }
        }

        public string MachineName
        {
            get
            {
                if (!IsProcessRunning())
                {
                    return "";
                }
                return process.MachineName; }
        }

        public string UserProcessorTime
        {
            get
            {
                if (!IsProcessRunning())
                {
                    return "";
                }
                return process.UserProcessorTime.ToString(); }
        }

        public string ExitTime
        {
            get
            {
                if (IsProcessRunning())
                {
                    return "";
                }
                // Returns an empty string both while running and when no exit has been recorded,
                // because a null DateTime? formats as empty.
                return _storedExitTime.ToString(); }
        }

        /// <summary>
        /// HasExited throws on a process that was disposed or never started, so any exception is
        /// treated as "not running".
        /// </summary>
        private bool IsProcessRunning()
        {
            try
            {
                return process != null && !process.HasExited;
            }
            catch
            {
                return false;
            }
        }
        private bool HasProcessExited()
        {
            try
            {
                return process != null && process.HasExited;
            }
            catch
            {
                return false;
            }
        }
        public Process process;

        private ProcessStartInfoBuilder _builder;

        public SystemProcess(ProcessStartInfoBuilder builder)
        {
            this._builder = builder;
            this.outputConnected = false;
        }

        /// <summary>
        /// Keeps each handler in a field so DecommissionProcess can later remove exactly the same
        /// delegate instances.
        /// </summary>
        private void CommisionProcess()
        {
            process.StartInfo = _builder.Build();
            _outputDataReceivedHandler = new DataReceivedEventHandler((sender, data) =>
            {
                // A null Data value marks the end of the stream, and blank lines are skipped, so
                // only non-empty lines are logged.
                if (!String.IsNullOrEmpty(data.Data))
                {
                    Log?.Invoke(LogFeedbackType.Information, data.Data);
                }
            });

            process.OutputDataReceived += _outputDataReceivedHandler;

            _errorDataReceivedHandler = new DataReceivedEventHandler((sender, data) =>
            {
                if (!String.IsNullOrEmpty(data.Data))
                {
                    Log?.Invoke(LogFeedbackType.Error, data.Data);
                }
            });
            process.ErrorDataReceived += _errorDataReceivedHandler;

            _exitedHandler = new EventHandler((sender, arg) =>
            {
                // Waiting on the exited process lets the output readers reach the end first. The
                // exit code and exit time are read before DestroyProcess, because both are
                // unreadable once the process is disposed.
                var exited = (Process)sender;
                // A Stop may have destroyed this process already.
                if (exited != process)
                    return;
                exited.WaitForExit();
                onProcessExit?.Invoke(exited.ExitCode);
                _storedExitTime = exited.ExitTime;
                DestroyProcess();
            });
            process.Exited += _exitedHandler;
        }

        private void DecommissionProcess(Process process)
        {
            if (_outputDataReceivedHandler != null)
                process.OutputDataReceived -= _outputDataReceivedHandler;

            if (_errorDataReceivedHandler != null)
                process.ErrorDataReceived -= _errorDataReceivedHandler;

            if (_exitedHandler != null)
                process.Exited -= _exitedHandler;

        }

        public void Run()
        {
            // Build returns the builder's shared ProcessStartInfo, so this object and the
            // StartInfo below are the same instance.
            var buildingBlocksInfo = _builder.Build();
            // A process from an earlier Run that still runs is destroyed, not left behind.
            if (IsProcessRunning())
                DestroyProcess();
            process = new Process() { StartInfo = _builder.Build() };
            CommisionProcess();
            process!.StartInfo.Arguments = buildingBlocksInfo.Arguments;
            process.Start();
            // Asynchronous reading must start after Start and only works because the builder
            // redirects stdout and stderr.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Exited is raised only from here on, so its handler cannot dispose of the process
            // before the reading has begun; a process that has already exited raises it at once.
            process.EnableRaisingEvents = true;
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                DestroyProcess();
            }
        }

        /// <summary>
        /// The Exited handler reads the exit, disposes of the process and sets it to null, so
        /// waiting for that also waits for the output.
        /// </summary>
        public void WaitForExit()
        {
            SpinWait.SpinUntil(() => process == null);
        }

        /// <summary>
        /// The process is killed with its whole child tree before being disposed, and it is set to
        /// null so the getters see it as gone.
        /// </summary>
        public void DestroyProcess()
        {
            // A Stop and the Exited handler can both get here: the first one takes the process.
            var destroyed = Interlocked.Exchange(ref process, null);
            if (destroyed == null)
                return;
            DecommissionProcess(destroyed);
            destroyed.Kill(true);
            destroyed.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose leaves process alone when it is already null, for example after an exit or a Stop
        /// has run DestroyProcess.
        /// </summary>
        public void Dispose()
        {
            //just for safety
            process?.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                process?.Dispose();
            }
        }
    }
}
