using Newtonsoft.Json;
using System.Diagnostics;

namespace EvreNia.Assets
{

    /// <summary>
    /// This is the representation of an
    /// asset that is runing on the process address space
    /// this asset is based on C, C++, Java, Go, Python
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]//this is an extra setup to json
    public class RunningProcessAsset : RunningAsset, IDisposable, IAssetInfo, IRestartPolicy
    {
        /// <summary>
        /// OptIn serialization means only FileDirectory and FileName are written to JSON;
        /// everything else is rebuilt by the constructor.
        /// </summary>
        [JsonIgnore]
        private ProcessStartInfoBuilder processStartInfoBuilder;
        [JsonIgnore]
        private ProcessStartInfo processInfo;
        [JsonIgnore]
        public string StartTime { get
            {
                // Unlike the other getters, the start time is hidden whenever the asset state is
                // not Running, even if a process object still exists.
                if(CurrentState is not StatusFeedback.Running)
                    return "";
                return AssetProcess.StartTime; 
            } }
        [JsonIgnore]
        public string PagedMemorySize { get => AssetProcess.PagedMemorySize??""; }
        [JsonIgnore]
        public string TotalProcessorTime { get => AssetProcess.TotalProcessorTime??""; }
        [JsonIgnore]
        public string Threads { get => AssetProcess.Threads ?? ""; }
        [JsonIgnore]
        public string Responding { get => AssetProcess.Responding ?? ""; }
        [JsonIgnore]
        public string MachineName { get => AssetProcess.MachineName ?? ""; }
        [JsonIgnore]
        public string UserProcessorTime { get => AssetProcess.UserProcessorTime ?? ""; }
        [JsonIgnore]
        public string ExitTime { get => AssetProcess.ExitTime ?? ""; }
        public Guid Id { get => AssetSingleKey; }
        public string Type { get => AssetType; }
        public string Status { get => CurrentState.ToString(); }


        [JsonProperty]
        public string FileDirectory { get; private set; } = null!;

        [JsonProperty]
        public string FileName { get; private set; } = null!;

        public string RebootPolicy { get => RestartPolicy.ToString(); }
        public int MaxRetriesReboot { get => MaximumRetries; }
        public int LifeTimeReboot { get => RestartCount; }
        public int CurrentRebootTries { get => CurrentRetries; }
        public string Name { get => AssetName; }
        public string Family { get => "Flux Asset"; }
        public string BImage { get => AssetBlackImage ?? ""; }
        public string CImage { get => AssetColorImage ?? ""; }

        //when there is a deserialization in the .net
        //the default constructor is used for a reference on the object to be created
        //this is why we need to set the parameters for the variables that can be deserialized
        public RunningProcessAsset(string loc, string file, Guid assetSinglekey, Guid assetStationID, string assetType, string assetName,List<AssetEvent> history, RebootPolicy policy, int MaxRetries, int CurrentCount, string colorImage, string blackImage)
        {
            this.FileDirectory = loc;

            this.FileName = file;

            AssetSingleKey = assetSinglekey;
            AssetStationID = assetStationID;
            AssetType = assetType;
            AssetName = assetName;
            // The builder must exist before PrepareRun, and PrepareRun must come before
            // CreateSystemProcess, which captures this builder.
            this.processStartInfoBuilder = new ProcessStartInfoBuilder();
            this.CurrentState = StatusFeedback.Waiting;
            PrepareRun();
            this.AssetProcess = CreateSystemProcess(false);
            // CreateSystemProcess already subscribes this handler, so attaching it again here
            // makes it run twice on each exit.
            AssetProcess.onProcessExit += AssetProcess_onProcessExit;
            AssetProcess.onProcessError += AssetProcess_onProcessError;

            EventHistory = history;
            RestartPolicy = policy;
            MaximumRetries = MaxRetries;
            RestartCount = CurrentCount;

            AssetColorImage = colorImage;
            AssetBlackImage = blackImage;
        }

        private void AssetProcess_onProcessError(string? obj)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// When run is true and a SystemProcess already exists, that same instance is reused;
        /// otherwise the old one is stopped before a fresh one is built.
        /// </summary>
        private IAssetProcess CreateSystemProcess(bool run)
        {
            //if the process is running , then we want to afirm that we are running
            if(this.AssetProcess is SystemProcess systemprocess && run )
                return systemprocess;

            //if not we should close the current process
            //if not it will create multiple processes
            //it ends up causing huge troubles if left open
            GuaranteeItIsClosed();
            this.AssetProcess = new SystemProcess(processStartInfoBuilder);
            AssetProcess.onProcessExit += AssetProcess_onProcessExit;
            AssetProcess.Log += (LogType, data) => {
                switch(LogType)
                {
                    case LogFeedbackType.Information:
                        LogInfo(data);
                        break;
                    case LogFeedbackType.Warning:
                        LogWarning(data);
                        break;
                    case LogFeedbackType.Error:
                        LogError(data);
                        break;
                    case LogFeedbackType.Fatal:
                        LogFatal(data);
                        break;
                } };

            return AssetProcess;
        }

        private void AssetProcess_onProcessExit(int exitCode)
        {
            // A clean exit returns to Waiting, while a non-zero exit code leaves the asset in
            // Stopping.
            if(exitCode == 0)
            {
                CurrentState = StatusFeedback.Waiting;
            }
            else
            {
                CurrentState = StatusFeedback.Stopping; 
            }
        }

        public override InstallFeedback Install(string assetId, string version)
        {
            return InstallFeedback.Success;
        }


        /// <summary>
        /// Set to Running before Start, so a failure in Start leaves the state at Running until
        /// something else changes it.
        /// </summary>
        public override void Run()
        {
            PrepareRun();
            this.AssetProcess = CreateSystemProcess(true);
            CurrentState = StatusFeedback.Running;
            AssetProcess.Run();
        }

        public override string RunGetHelp()
        {
            AddEvent(AssetEventType.HelpRequested);
            // Passes the processInfo that PrepareRun built; BuildHelpMode then combines its
            // WorkingDirectory with the FileName.
            return RunWithMode(builder => builder.BuildHelpMode(processInfo));
        }

        public override string RunDefaultConfig()
        {
            AddEvent(AssetEventType.DefaultConfigRequested);
            return RunWithMode(builder => builder.BuildDefaultMode(processInfo));
        }

        /// <summary>
        /// Runs the executable once in a temporary mode and returns everything it printed, with the
        /// lines joined together without separators.
        /// </summary>
        private string RunWithMode(Func<ProcessStartInfoBuilder, ProcessStartInfo> buildMode)
        {
            string feedback = "";
            Action<LogFeedbackType, string> capture = null;
            try
            {
                PrepareRun();
                // This call replaces the builder's start info, which means the reused
                // SystemProcess builds this mode's arguments when it starts.
                buildMode(processStartInfoBuilder);
                this.AssetProcess = CreateSystemProcess(true);
                // The capture handler is added to the shared process on every call and removed
                // again when the call ends.
                AssetProcess.Log += capture = (LogType, data) =>
                {
                    switch (LogType)
                    {
                        case LogFeedbackType.Information:
                        case LogFeedbackType.Error:
                            feedback += data;
                            break;
                    }
                };
                AssetProcess.Run();
                AssetProcess.WaitForExit();
                CurrentState = StatusFeedback.Waiting;
                return feedback;
            }
            catch (Exception ex)
            {
                // The exception message is added after any output already collected, so a caller
                // always gets text back instead of an exception.
                feedback += ex.Message;
                CurrentState=StatusFeedback.Waiting;
                return feedback;
            }
            finally
            {
                AssetProcess.Log -= capture;
            }
        }

        private void PrepareRun()
        {
            // Because the arguments pass ConfigLocation after -r, MakeConfig must run before this
            // if the asset is to use its saved config. It is quoted, so a path with spaces stays
            // one argument.
            this.processInfo = processStartInfoBuilder.WithFileName(Path.Combine(FileDirectory, FileName))
                .WithShellExecute(false)
                .WithCreateNoWindow(false)
                .WithArguments($"-r \"{ConfigLocation}\"")
                .WithRedirectStandardOutput(true)
                .WithRedirectStandardError(true)
                .Build();
        }


        public override void Stop()
        {
            AssetProcess.Stop();
            CurrentState = StatusFeedback.Waiting;
            AddEvent(AssetEventType.Stop);
            WasStoppedManually = true;
            return;
        }

        public override UninstallFeedback Uninstall(Guid assetId)
        {
            //with this we don't need to check if the keys
            //are the same before we remove,
            //the key validation should be done on the controller
            //as the asset is physically represented on that file system,
            //we can just remove it from the system
            try
            {
                // Deletes the whole FileDirectory; the assetId argument is never checked here.
                RemoveAllFiles();
                return UninstallFeedback.Success;
            }
            catch (UnauthorizedAccessException)
            {
                LogError("Permission denied. Ensure you have the necessary permissions to delete the files and directories.");
                return UninstallFeedback.FailedToGetAuthorization;
            }
            catch (IOException)
            {
                LogError("One or more files were locked or in use. Ensure no processes are using the files and try again.");
                // An IOException is taken to mean files are in use, although other I/O errors also
                // end up in this branch.
                return UninstallFeedback.FailedBecauseItIsRunning;
            }
            catch (Exception ex)
            {
                LogFatal("Unexpected error during uninstallation: " + ex.Message);
                return UninstallFeedback.FailedToRemoveArtifacts;
            }
        }

        private void RemoveAllFiles()
        {
            if (string.IsNullOrWhiteSpace(FileDirectory) || !Directory.Exists(FileDirectory))
            {
                // This ArgumentException is caught by the general handler in Uninstall and is
                // reported as FailedToRemoveArtifacts.
                throw new ArgumentException("The provided path is either empty or doesn't exist.");
            }

            DirectoryInfo directory = new DirectoryInfo(FileDirectory);

            // Delete files within the directory
            FileInfo[] files = directory.GetFiles();
            foreach (FileInfo file in files)
            {
                file.Delete();
            }

            // Delete subdirectories recursively
            DirectoryInfo[] subDirectories = directory.GetDirectories();
            foreach (DirectoryInfo subDirectory in subDirectories)
            {
                subDirectory.Delete(true);
            }

            // Delete the top-level directory itself
            if (Directory.Exists(FileDirectory))
            {
                Directory.Delete(FileDirectory);
            }
        }

        protected override void GuaranteeItIsClosed()
        {
            // Only stops the process; the event handlers attached to this AssetProcess are not
            // removed here.
            if(AssetProcess != null)
                AssetProcess.Stop();
        }

        public override void MakeConfig(object config, string configName)
        {
            // The config file is written inside the asset's own directory, so Uninstall removes it
            // along with everything else.
            string pathtoconfig = Path.Combine(FileDirectory, configName);
            AssetArgumentsOperations.CreateConfig(config, pathtoconfig);
            this.ConfigLocation = pathtoconfig;
        }
    }
}
