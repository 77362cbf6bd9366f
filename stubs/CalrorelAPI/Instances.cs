// Stand-in for the maker's library CalrorelAPI (Instances): local replacement, not the real library.
namespace CalrorelAPI
{
    public class Instances
    {
        // One success under two names: DoneWithSuccess and Ok are the same value.
        public enum UninstallFeedback
        {
            Ok,
            DoneWithSuccess = Ok,
            NoChangesCantContactCloud,
            FailedToFindAsset,
            FailedToRemoveArtifacts,
            FailedToRemoveFromList,
            FailedToGetAuthorization,
            FailedBecauseItIsRunning,
            ContactSupport
        }

        public enum ConfigFeedback
        {
            Ok,
            FailedToFindAsset
        }

        public enum AssetNameChange
        {
            Ok,
            InvalidName,
            FailedToFindAsset
        }

        public enum AssetPolicyChange
        {
            Ok,
            InvalidPolicy,
            FailedToFindAsset
        }
    }
}
