// Stand-in for the Firebase sign-in client (Firebase.Auth): local replacement, not the real library.
// Accounts are read from auth.json in the folder named by FIREBASE_STUB_DATA:
// [ { "email": "...", "password": "...", "localId": "..." } ]
using Newtonsoft.Json.Linq;

namespace Firebase.Auth
{
    public class FirebaseConfig
    {
        // The key only names the project; the stand-in never sends it anywhere.
        public FirebaseConfig(string apiKey)
        {
        }
    }

    public class FirebaseAuthLink
    {
        internal FirebaseAuthLink(string firebaseToken, int expiresIn)
        {
            FirebaseToken = firebaseToken;
            ExpiresIn = expiresIn;
        }

        public string FirebaseToken { get; }

        // Seconds the token stays valid from sign-in.
        public int ExpiresIn { get; }
    }

    public class User
    {
        internal User(string localId)
        {
            LocalId = localId;
        }

        public string LocalId { get; }
    }

    public class FirebaseAuthProvider
    {
        public FirebaseAuthProvider(FirebaseConfig config)
        {
        }

        // Faults with UnauthorizedAccessException for an unknown e-mail or a wrong password.
        public Task<FirebaseAuthLink> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            return Task.Run(() =>
            {
                string file = Path.Combine(StubData.Folder(), "auth.json");
                JArray accounts = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
                foreach (JToken account in accounts)
                {
                    string? accountEmail = (string?)account["email"];
                    if (accountEmail != null && email != null && string.Equals(accountEmail, email.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        string? localId = (string?)account["localId"];
                        if (password != null && string.Equals((string?)account["password"], password, StringComparison.Ordinal) && !string.IsNullOrEmpty(localId))
                        {
                            return new FirebaseAuthLink(StubData.IssueToken(localId), StubData.TokenLifetimeSeconds);
                        }
                        break;
                    }
                }
                throw new UnauthorizedAccessException("INVALID_LOGIN_CREDENTIALS");
            });
        }

        // Faults for a token that this stand-in did not issue or that has expired.
        public Task<User> GetUserAsync(string token)
        {
            return Task.Run(() => new User(StubData.LocalIdOf(token)));
        }
    }
}
