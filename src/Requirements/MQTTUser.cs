namespace EvreNia.Requirements
{
    /// <summary>
    /// A broker login. AllowedSystemConfiguration lets the user change users through the command
    /// channel.
    /// </summary>
    public class MQTTUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool AllowedSystemConfiguration { get; set; }

        public enum UserChangeFeedback
        {
            Ok,
            OkRemoved,
            PasswordChangeSuccessful,
            SettingsChangeSuccessful,
            UserAlreadyExists,
            UserNotFound,
            PermissionDenied,
            UserAddFailed,
            UserRemoveFailed,
            PasswordChangeFailed,
            SettingsChangeFailed
        }
    }

    /// <summary>
    /// The stored user list, saved as a JSON array at ConfigPathUsers.
    /// </summary>
    public class Users : List<MQTTUser>
    {
    }

    /// <summary>
    /// The users the broker checks logins against.
    /// </summary>
    public static class MQTTUsers
    {
        public static Users Users { get; set; } = new Users();
    }
}
