// Stand-in for the maker's library CalrorelAPI (asset data model): local replacement, not the real library.
namespace CalrorelAPI.Content.Models
{
    public class AssetData
    {
        public Guid AssetGuid { get; set; }

        // The folder the asset is (or would be) unpacked to: <location>/<AssetGuid>.
        public string FullAssetPath { get; set; } = "";
    }
}
