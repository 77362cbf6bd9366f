// Stand-in for the maker's library CalrorelAPI (install result model): local replacement, not the real library.
namespace CalrorelAPI.Content.Models
{
    public class InstallResult
    {
        public bool AssetInstalled { get; set; }

        public MemoryStream BlackImage { get; set; } = new MemoryStream();

        public MemoryStream ColorImage { get; set; } = new MemoryStream();

        // The program's file name inside the unpacked asset folder.
        public string BinaryName { get; set; } = "";
    }
}
