/*
 * Defines the reboot policy choices and a read-only view of restart settings; the interface
 * exposes the policy as a string rather than as the enum.
 */
namespace EvreNia.Assets
{
    public enum RebootPolicy
    {
        Never,
        Always,
        OnFailure,
        OnFailureWithMaxRetries
    }

    public interface IRestartPolicy
    {
        string RebootPolicy { get; }

        int MaxRetriesReboot { get; }

        int LifeTimeReboot { get; }

        int CurrentRebootTries { get; }
    }
}
