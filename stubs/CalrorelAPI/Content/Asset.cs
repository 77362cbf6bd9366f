// Stand-in for the maker's library CalrorelAPI (app store: CalrorelAPI.Content.Asset): local
// replacement, not the real library.
// It answers unpaid: Install leaves InstallResult.AssetInstalled false. Only a test's own call to
// MarkPaid (in the same process) makes an asset paid for a token; the program never calls it.
// A paid install unpacks <assetName>.zip from the store folder named by CALRORELAPI_STORE into
// <location>/<AssetGuid>. The store folder holds, per asset:
//   <assetName>.zip        the package
//   <assetName>.json       {"binary": "machine.sh", "platforms": ["linux_x64", ...]} (platforms optional)
//   <assetName>.color.png  optional image
//   <assetName>.black.png  optional image
using System.Collections.Concurrent;
using System.IO.Compression;
using CalrorelAPI.Content.Models;
using Newtonsoft.Json.Linq;

namespace CalrorelAPI.Content
{
    public class Asset
    {
        public const string StoreVariable = "CALRORELAPI_STORE";

        private static readonly ConcurrentDictionary<(string Token, string AssetName), bool> paid = new ConcurrentDictionary<(string Token, string AssetName), bool>();

        public InstallResult? InstallResult { get; private set; }

        public AssetData? AssetData { get; private set; }

        // For tests only: records that the holder of this token has paid for this asset.
        public static void MarkPaid(string token, string assetName)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(assetName))
            {
                throw new ArgumentException("A token and an asset name are needed.");
            }
            paid[(token, assetName)] = true;
        }

        // Always gives a new AssetGuid and the folder <location>/<AssetGuid>; the asset is unpacked
        // there, and AssetInstalled set, only when it is paid for and the store holds a package
        // for this platform.
        public Task Install(string token, string assetName, string os, string location, string stationId)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(location))
                {
                    throw new ArgumentException("An install location is needed.", nameof(location));
                }
                var data = new AssetData { AssetGuid = Guid.NewGuid() };
                data.FullAssetPath = Path.Combine(location, data.AssetGuid.ToString());
                var result = new InstallResult();
                AssetData = data;
                InstallResult = result;

                string? package = PackageOf(assetName);
                if (!IsPaid(token, assetName) || package == null)
                {
                    return;
                }

                string manifestFile = Path.ChangeExtension(package, ".json");
                JObject manifest = File.Exists(manifestFile) ? JObject.Parse(File.ReadAllText(manifestFile)) : new JObject();
                string? binary = (string?)manifest["binary"];
                if (manifest["platforms"] is JArray platforms && !platforms.Any(p => string.Equals((string?)p, os, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                if (string.IsNullOrEmpty(binary) || Path.GetFileName(binary) != binary)
                {
                    return;
                }

                ZipFile.ExtractToDirectory(package, data.FullAssetPath);
                string binaryPath = Path.Combine(data.FullAssetPath, binary);
                if (!File.Exists(binaryPath))
                {
                    Directory.Delete(data.FullAssetPath, true);
                    return;
                }
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(binaryPath, File.GetUnixFileMode(binaryPath) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }

                result.BinaryName = binary;
                result.ColorImage = ReadImage(Path.ChangeExtension(package, ".color.png"));
                result.BlackImage = ReadImage(Path.ChangeExtension(package, ".black.png"));
                result.AssetInstalled = true;
            });
        }

        // True when the store holds the asset and the token has paid for it; false otherwise.
        public Task<bool> Remove(string token, string assetName, string stationId)
        {
            return Task.Run(() => IsPaid(token, assetName) && PackageOf(assetName) != null);
        }

        private static bool IsPaid(string token, string assetName)
        {
            return token != null && assetName != null && paid.ContainsKey((token, assetName));
        }

        // The store's package of the asset, or null when there is no store or it holds none.
        private static string? PackageOf(string assetName)
        {
            string? store = Environment.GetEnvironmentVariable(StoreVariable);
            if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(assetName) || Path.GetFileName(assetName) != assetName || assetName.StartsWith('.'))
            {
                return null;
            }
            string package = Path.Combine(store, assetName + ".zip");
            return File.Exists(package) ? package : null;
        }

        private static MemoryStream ReadImage(string file)
        {
            return File.Exists(file) ? new MemoryStream(File.ReadAllBytes(file)) : new MemoryStream();
        }
    }
}
