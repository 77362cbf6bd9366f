// Stand-in for the Firebase storage client (Firebase.Storage): local replacement, not the real
// library. Files live under storage/ in the folder named by FIREBASE_STUB_DATA; a download URL is
// a file:// address of the file.
namespace Firebase.Storage
{
    public class FirebaseStorageOptions
    {
        public Func<Task<string>>? AuthTokenAsyncFactory { get; set; }
    }

    public class FirebaseMetaData
    {
        internal FirebaseMetaData(DateTime updated)
        {
            Updated = updated;
        }

        // The file's last write time (UTC).
        public DateTime Updated { get; }
    }

    public class FirebaseStorage
    {
        private readonly FirebaseStorageOptions options;

        // The bucket only names the service; the stand-in never contacts it.
        public FirebaseStorage(string bucket, FirebaseStorageOptions? options = null)
        {
            this.options = options ?? new FirebaseStorageOptions();
        }

        public FirebaseStorageReference Child(string path)
        {
            return new FirebaseStorageReference(options, path);
        }
    }

    public class FirebaseStorageReference
    {
        private readonly FirebaseStorageOptions options;
        private readonly string path;

        internal FirebaseStorageReference(FirebaseStorageOptions options, string path)
        {
            this.options = options;
            this.path = path;
        }

        // Faults with FileNotFoundException when no such file is stored.
        public async Task<FirebaseMetaData> GetMetaDataAsync()
        {
            string file = await LocateAsync().ConfigureAwait(false);
            return new FirebaseMetaData(File.GetLastWriteTimeUtc(file));
        }

        // Faults with FileNotFoundException when no such file is stored.
        public async Task<string> GetDownloadUrlAsync()
        {
            string file = await LocateAsync().ConfigureAwait(false);
            return new Uri(file).AbsoluteUri;
        }

        private async Task<string> LocateAsync()
        {
            await StubData.CheckAuthorizedAsync(options.AuthTokenAsyncFactory).ConfigureAwait(false);
            string[] segments = StubData.Segments(path, true);
            if (segments.Length == 0)
            {
                throw new ArgumentException("A storage path names a file.");
            }
            string file = Path.Combine(new[] { Path.GetFullPath(StubData.Folder()), "storage" }.Concat(segments).ToArray());
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("Object does not exist at location: " + path, file);
            }
            return file;
        }
    }
}
