// Stand-in for the Firebase realtime database client (Firebase.Database): local replacement, not
// the real library. The tree is database.json in the folder named by FIREBASE_STUB_DATA; every
// write is saved back to that file.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public class FirebaseOptions
    {
        public Func<Task<string>>? AuthTokenAsyncFactory { get; set; }
    }

    public class FirebaseObject<T>
    {
        internal FirebaseObject(string key, T obj)
        {
            Key = key;
            Object = obj;
        }

        public string Key { get; }

        public T Object { get; }
    }

    public class FirebaseClient
    {
        private readonly FirebaseOptions options;

        // The URL only names the service; the stand-in never contacts it.
        public FirebaseClient(string baseUrl, FirebaseOptions? options = null)
        {
            this.options = options ?? new FirebaseOptions();
        }

        public ChildQuery Child(string path)
        {
            return new ChildQuery(options, path);
        }
    }

    public class ChildQuery
    {
        private readonly FirebaseOptions options;
        private readonly string path;

        internal ChildQuery(FirebaseOptions options, string path)
        {
            this.options = options;
            this.path = path;
        }

        // The children of the node as Key/Object. With T = object, objects and arrays come as
        // JObject/JArray and plain values as plain values. A missing or plain node lists nothing.
        public async Task<IReadOnlyCollection<FirebaseObject<T>>> OnceAsync<T>()
        {
            await StubData.CheckAuthorizedAsync(options.AuthTokenAsyncFactory).ConfigureAwait(false);
            string[] segments = StubData.Segments(path, false);
            return StubData.WithDatabase(root =>
            {
                var list = new List<FirebaseObject<T>>();
                JToken? node = Find(root, segments);
                if (node is JObject obj)
                {
                    foreach (JProperty property in obj.Properties())
                    {
                        list.Add(new FirebaseObject<T>(property.Name, ToValue<T>(property.Value)));
                    }
                }
                else if (node is JArray array)
                {
                    for (int i = 0; i < array.Count; i++)
                    {
                        if (array[i].Type != JTokenType.Null)
                        {
                            list.Add(new FirebaseObject<T>(i.ToString(), ToValue<T>(array[i])));
                        }
                    }
                }
                return ((IReadOnlyCollection<FirebaseObject<T>>)list.AsReadOnly(), false);
            });
        }

        // Sets the node to the JSON text (text that is not JSON is stored as a string); JSON null
        // removes the node.
        public async Task PutAsync(string data)
        {
            await StubData.CheckAuthorizedAsync(options.AuthTokenAsyncFactory).ConfigureAwait(false);
            string[] segments = StubData.Segments(path, false);
            JToken value = ParseData(data);
            StubData.WithDatabase(root =>
            {
                Set(root, segments, value);
                return (true, true);
            });
        }

        // Adds the JSON text as a new child under a new unique key (later keys sort after earlier
        // ones) and gives that key.
        public async Task<string> PostAsync(string data)
        {
            await StubData.CheckAuthorizedAsync(options.AuthTokenAsyncFactory).ConfigureAwait(false);
            string[] segments = StubData.Segments(path, false);
            JToken value = ParseData(data);
            string key = NewKey();
            StubData.WithDatabase(root =>
            {
                Set(root, segments.Append(key).ToArray(), value);
                return (true, true);
            });
            return key;
        }

        private static readonly object keyLock = new object();
        private static long lastKeyTicks;

        private static string NewKey()
        {
            long ticks;
            lock (keyLock)
            {
                ticks = Math.Max(DateTime.UtcNow.Ticks, lastKeyTicks + 1);
                lastKeyTicks = ticks;
            }
            // The key is "-", 16 hex digits of ticks and 8 random hex digits, 25 characters in
            // all, unlike Firebase push IDs, which are 20 characters drawn from a 64-character
            // alphabet.
            return "-" + ticks.ToString("x16") + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        }

        private static JToken ParseData(string data)
        {
            if (data == null)
            {
                return JValue.CreateNull();
            }
            try
            {
                return JToken.Parse(data);
            }
            catch (JsonReaderException)
            {
                return new JValue(data);
            }
        }

        private static T ToValue<T>(JToken token)
        {
            if (typeof(T) == typeof(object))
            {
                object? value = token is JValue plain ? plain.Value : token.DeepClone();
                return (T)value!;
            }
            return token.ToObject<T>()!;
        }

        private static JToken? Find(JObject root, string[] segments)
        {
            JToken? node = root;
            foreach (string segment in segments)
            {
                if (node is JObject obj)
                {
                    node = obj[segment];
                }
                else if (node is JArray array && int.TryParse(segment, out int index) && index >= 0 && index < array.Count)
                {
                    node = array[index];
                }
                else
                {
                    return null;
                }
                if (node == null || node.Type == JTokenType.Null)
                {
                    return null;
                }
            }
            return node;
        }

        private static void Set(JObject root, string[] segments, JToken value)
        {
            bool remove = value.Type == JTokenType.Null;
            if (segments.Length == 0)
            {
                root.RemoveAll();
                // Putting a plain value or an array at the root only empties the tree in this
                // stub, unlike the Firebase service, which stores it there.
                if (value is JObject newRoot)
                {
                    foreach (JProperty property in newRoot.Properties())
                    {
                        root.Add(property.Name, property.Value);
                    }
                }
                return;
            }
            JObject parent = root;
            for (int i = 0; i < segments.Length - 1; i++)
            {
                JToken? next = parent[segments[i]];
                if (next is JArray array)
                {
                    // The service keeps arrays as objects keyed by index; do the same before
                    // writing into one.
                    var asObject = new JObject();
                    for (int j = 0; j < array.Count; j++)
                    {
                        asObject[j.ToString()] = array[j];
                    }
                    parent[segments[i]] = asObject;
                    next = asObject;
                }
                if (next is not JObject child)
                {
                    if (remove)
                    {
                        return;
                    }
                    child = new JObject();
                    parent[segments[i]] = child;
                }
                parent = child;
            }
            string last = segments[segments.Length - 1];
            if (remove)
            {
                parent.Remove(last);
            }
            else
            {
                parent[last] = value;
            }
        }
    }
}
