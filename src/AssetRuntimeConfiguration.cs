/*
 * Envelope for a stored settings object, stamped with the Unix-seconds time at construction.
 */
namespace EvreNia
{
  
    public class AssetRuntimeConfiguration
    {
        public String timestamp;
        public object config;
        public AssetRuntimeConfiguration()
        {
            timestamp = AssetHelpers.GetTime();
        }

       
    }
}
