// Stand-in for the Firebase client libraries: local replacement, not the real library.
// Shared plumbing of the stand-in: where its data lives (the folder named by the environment
// variable FIREBASE_STUB_DATA), the tokens issued by the sign-in stand-in, and the JSON tree of
// the database (database.json in that folder).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase
{
    internal static class StubData
    {
        public const string FolderVariable = "FIREBASE_STUB_DATA";
        public const int TokenLifetimeSeconds = 3600;

        private static readonly ConcurrentDictionary<string, IssuedToken> tokens = new ConcurrentDictionary<string, IssuedToken>();
        private static readonly object databaseLock = new object();

        private sealed class IssuedToken
        {
            public string LocalId = "";
            public DateTime ExpiresUtc;
        }

        // Read each time it is needed, so a test can point the stand-in at a fresh copy.
        public static string Folder()
        {
            string? folder = Environment.GetEnvironmentVariable(FolderVariable);
            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new InvalidOperationException(FolderVariable + " is not set: the Firebase stand-in has no data folder.");
            }
            if (!Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException("Firebase stand-in data folder not found: " + folder);
            }
            return folder;
        }

        public static string IssueToken(string localId)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            tokens[token] = new IssuedToken
            {
                LocalId = localId,
                ExpiresUtc = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds)
            };
            return token;
        }

        // Gives the user a live token was issued for; an unknown or expired token fails.
        public static string LocalIdOf(string? token)
        {
            if (token != null && tokens.TryGetValue(token, out IssuedToken? issued) && issued.ExpiresUtc > DateTime.UtcNow)
            {
                return issued.LocalId;
            }
            throw new UnauthorizedAccessException("INVALID_ID_TOKEN: the token was not issued by the sign-in service or has expired.");
        }

        // The Database and Storage stand-ins accept a request only with a live token.
        public static async Task CheckAuthorizedAsync(Func<Task<string>>? tokenFactory)
        {
            if (tokenFactory == null)
            {
                throw new UnauthorizedAccessException("Permission denied: no auth token.");
            }
            LocalIdOf(await tokenFactory().ConfigureAwait(false));
        }

        // "/a/b/" and "a/b" name the same node; an empty list is the root. Database keys may not
        // hold . $ # [ ] (storage names may hold dots); "." and ".." are refused everywhere.
        public static string[] Segments(string? path, bool isStoragePath)
        {
            string[] segments = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                if (segment == "." || segment == "..")
                {
                    throw new ArgumentException("Invalid path segment: " + segment);
                }
                if (!isStoragePath && segment.IndexOfAny(new[] { '.', '$', '#', '[', ']' }) >= 0)
                {
                    throw new ArgumentException("Invalid character in key: " + segment);
                }
            }
            return segments;
        }

        public static T WithDatabase<T>(Func<JObject, (T result, bool changed)> action)
        {
            lock (databaseLock)
            {
                string file = Path.Combine(Folder(), "database.json");
                JObject root = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                (T result, bool changed) = action(root);
                if (changed)
                {
                    string temporary = file + ".tmp";
                    File.WriteAllText(temporary, root.ToString(Formatting.Indented));
                    File.Move(temporary, file, true);
                }
                return result;
            }
        }
    }
}
