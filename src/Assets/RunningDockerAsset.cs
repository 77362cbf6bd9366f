/*
 * Adapts a Docker container to the RunningAsset model. RunningDockerAsset wraps a DockerProcess
 * and turns its start, exit and log events into state changes and log calls. It blocks on the
 * async install, run and stop calls so that the synchronous base overrides surface failures. Its
 * IAssetInfo getters map base fields to strings, with empty fallbacks. DockerConfig carries the
 * image, environment, port and volume settings handed to DockerProcess, and PowerUpAsset reports
 * fixed values, stays Running and makes every lifecycle call a no-op.
 */
using Docker.DotNet;

namespace EvreNia.Assets;

public class RunningDockerAsset : RunningAsset, IAssetInfo, IRestartPolicy
{
    public DockerConfig config;
    /// <summary>
    /// Filled from the DockerProcess only after InstallAsync; both constructors give the container
    /// ID straight to the DockerProcess and leave this field unset.
    /// </summary>
    public string ContainerID;

    /// <summary>
    /// Full constructor for restoring a saved asset: besides wiring the process events, it carries
    /// over the event history, restart policy, retry limit and lifetime restart count. The state
    /// starts as Waiting whatever the container is actually doing.
    /// </summary>
    public RunningDockerAsset(DockerClient client, DockerConfig config, Guid assetSinglekey, Guid assetStationID, string assetType, string assetName, string containerID, List<AssetEvent> history, RebootPolicy policy, int MaxRetries, int CurrentCount)
    {
        AssetProcess = new DockerProcess(client, config);
        AssetSingleKey = assetSinglekey;
        AssetStationID = assetStationID;
        AssetType = assetType;
        AssetName = assetName;
        CurrentState = StatusFeedback.Waiting;
        AssetProcess.onProcessExit += AssetProcess_onProcessExit;
        AssetProcess.onProcessStart += AssetProcess_onProcessStart;
        // Forwards each log line to the base logger of the matching severity; a type outside these
        // four cases is dropped.
        AssetProcess.Log += (LogType, data) =>
        {
            switch (LogType)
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
            }
        };

        EventHistory = history;
        RestartPolicy = policy;
        MaximumRetries = MaxRetries;
        // RestartCount is the lifetime total; CurrentRetries is not assigned here and keeps
        // whatever the base class gives it.
        RestartCount = CurrentCount;
        //Setting the varaibles for the docker
        ((DockerProcess)AssetProcess).ContainerID = containerID;
    }
    //Not the most ideal constructor, be sure to add them
    //if you deserialize this class
    //Try to avoid it and use the one above
    public RunningDockerAsset(DockerClient client, DockerConfig config, Guid assetSinglekey, Guid assetStationID, string assetType, string assetName,string containerID)
    {
        // Unlike the full constructor, it assigns no EventHistory, RestartPolicy, MaximumRetries
        // or RestartCount.
        AssetProcess = new DockerProcess(client, config);
        AssetSingleKey = assetSinglekey;
        AssetStationID = assetStationID;
        AssetType = assetType;
        AssetName = assetName;
        ((DockerProcess)AssetProcess).ContainerID = containerID;

        CurrentState = StatusFeedback.Waiting;
        AssetProcess.onProcessExit += AssetProcess_onProcessExit;
        AssetProcess.onProcessStart += AssetProcess_onProcessStart;
        AssetProcess.Log += (LogType, data) =>
        {
            switch (LogType)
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
            }
        };
    }


    private void AssetProcess_onProcessStart()
    {
        CurrentState = StatusFeedback.Running;
    }

    /// <summary>
    /// Zero and non-zero exit codes both return the asset to Waiting, so the state does not record
    /// whether the container failed.
    /// </summary>
    private void AssetProcess_onProcessExit(int exitCode)
    {
        if (exitCode == 0)
        {
            CurrentState = StatusFeedback.Waiting;
        }
        else
        {
            CurrentState = StatusFeedback.Waiting;
        }
    }

    public Guid Id { get => AssetSingleKey; }
    public string Name { get => AssetName; }
    public string Family { get => "Docker Container"; }
    public string Type { get => AssetType; }
    public string Status { get => CurrentState.ToString(); }
    /// <summary>
    /// The null-conditional and ?? chain yields an empty string when there is no AssetProcess or
    /// the process reports null, so these getters never return null.
    /// </summary>
    public string StartTime { get => AssetProcess?.StartTime ?? ""; }
    public string PagedMemorySize { get => AssetProcess?.PagedMemorySize ?? ""; }
    public string TotalProcessorTime { get => AssetProcess?.TotalProcessorTime ?? ""; }
    public string Threads { get => AssetProcess?.Threads ?? ""; }
    public string Responding { get => AssetProcess?.Responding ?? ""; }
    public string MachineName { get => AssetProcess?.MachineName ?? ""; }
    public string UserProcessorTime { get => AssetProcess?.UserProcessorTime ?? ""; }
    public string ExitTime { get => AssetProcess?.ExitTime ?? ""; }
    public string RebootPolicy { get => RestartPolicy.ToString(); }
    public int MaxRetriesReboot { get => MaximumRetries; }
    public int LifeTimeReboot { get => RestartCount; }
    public int CurrentRebootTries { get => CurrentRetries; }
    public string BImage { get => AssetBlackImage ?? ""; }
    public string CImage { get => AssetColorImage ?? ""; }

    public override InstallFeedback Install(string assetId, string version)
    {
        // Blocks on InstallAsync and ignores assetId and version. A failure arrives as an
        // AggregateException from Wait, so Success is returned only when the install completed
        // without throwing.
        InstallAsync().Wait();
        return InstallFeedback.Success;
    }

    public override void MakeConfig(object config, string configName)
    {
        //We are not saving the file 
        //this config is made by the developer
        //so no need to save it
    }

    public async Task InstallAsync()
    {
        await ((DockerProcess)AssetProcess).InstallAsync();
        // Read after the await so the field holds the ID the DockerProcess has once installation
        // has finished.
        ContainerID = ((DockerProcess)AssetProcess).ContainerID;
    }

    public async Task UninstallAsync()
    {
        // The synchronous Uninstall override throws NotSupportedException, so removing the
        // container goes only through this method.
        await ((DockerProcess)AssetProcess).UninstallAsync();
    }

    /// <summary>
    /// Waits for the engine to start the container, so a failure reaches the caller.
    /// </summary>
    public override void Run()
    {
        ((DockerProcess)AssetProcess).RunAsync().Wait();
    }

    public override string RunDefaultConfig()
    {
        // Unlike RunningProcessAsset, which runs its executable with -h or -dc, a container asset
        // rejects both the help and the default-config request.
        throw new NotSupportedException();
    }

    public override string RunGetHelp()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Waits for the engine to stop the container, so a failure reaches the caller before the Stop
    /// event is recorded and WasStoppedManually is set.
    /// </summary>
    public override void Stop()
    {
        ((DockerProcess)AssetProcess).StopAsync().Wait();
        //We don't need to save the new state
        //because everytime we ask for the status of the asset
        //we check if the process is running or not
        AddEvent(AssetEventType.Stop);
        WasStoppedManually = true;
    }

    public override UninstallFeedback Uninstall(Guid assetId)
    {
        throw new NotSupportedException();
    }

    protected override void GuaranteeItIsClosed()
    {

    }
}

/// <summary>
/// The collections start empty rather than null, so a config built with only ImageName can be
/// enumerated without null checks.
/// </summary>
public class DockerConfig
{
    public string ImageName { get; set; }
    public List<string> Env { get; set; } = new List<string>();
    public Dictionary<string, string> PortBindings { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> Volumes { get; set; } = new Dictionary<string, string>();

}

/// <summary>
/// this Asset is the virtual representation 
/// of the Calrorel Broker Itself
/// </summary>
public class PowerUpAsset : RunningAsset, IAssetInfo, IRestartPolicy
{
    /// <summary>
    /// CurrentState is Running from construction, and nothing in this class changes it. The h:mm:ss
    /// tt format gives a 12-hour clock with no leading zero and an AM/PM designator taken from the
    /// current culture, e.g. 2:05:07 PM.
    /// </summary>
    public PowerUpAsset(Guid assetSinglekey, Guid assetStationID, string assetType, string assetName,string colorImage, string blackImage)
    {
        AssetSingleKey = assetSinglekey;
        AssetStationID = assetStationID;
        AssetType = assetType;
        AssetName = assetName;
        CurrentState = StatusFeedback.Running;
        starttime = DateTime.Now.ToString("yyyy-MM-dd h:mm:ss tt");
        AssetBlackImage = blackImage;
        AssetColorImage = colorImage;
    }
    public Guid Id { get => AssetSingleKey; }
    public string Type { get => AssetType; }
    public string Status { get => CurrentState.ToString(); }

    private string starttime;

    public string StartTime { get => starttime; }
    /// <summary>
    /// Fixed values: no AssetProcess is ever attached here, so memory and CPU read N/A and the
    /// restart counters stay 0.
    /// </summary>
    public string PagedMemorySize { get => "N/A"; }
    public string TotalProcessorTime { get => "N/A"; }
    public string Threads { get => ""; }
    public string Responding { get => ""; }
    public string MachineName { get => "Calrorel"; }
    public string UserProcessorTime { get => "N/A"; }
    public string ExitTime { get => ""; }
    public string RebootPolicy { get => "N/A"; }
    public int MaxRetriesReboot { get => 0; }
    public int LifeTimeReboot { get => 0; }
    public int CurrentRebootTries { get => 0; }
    public string Name { get => AssetName; }
    public string Family { get => "PowerUp Asset"; }
    public string BImage { get => AssetBlackImage ?? ""; }
    public string CImage { get => AssetColorImage ?? ""; }

    public override InstallFeedback Install(string assetId, string version)
    {
        // Reports Success without doing anything; Uninstall below does the same.
        return InstallFeedback.Success;
    }

    public override void MakeConfig(object config, string configName)
    {
        return;
    }

    /// <summary>
    /// Run and Stop return at once, so the state stays Running.
    /// </summary>
    public override void Run()
    {
        return;
    }

    public override string RunDefaultConfig()
    {
        return "";
    }

    public override string RunGetHelp()
    {
        return "";
    }

    public override void Stop()
    {
        return;
    }

    public override UninstallFeedback Uninstall(Guid assetId)
    {
        return UninstallFeedback.Success;
    }

    protected override void GuaranteeItIsClosed()
    {

    }
}
