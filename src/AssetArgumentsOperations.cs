/*
 * Stores a settings object as a file of AES-encrypted JSON, wrapped in an
 * AssetRuntimeConfiguration whose constructor stamps the current time. CreateConfig wraps the
 * object and writes it. ReadConfig decrypts the file, runs the timestamp check, then rebuilds the
 * inner object as the requested type.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using EvreNia.Station;

namespace EvreNia
{

    public static class AssetArgumentsOperations
    {

        public static string CreateConfig(Object config, string assetpath)
        {

            AssetRuntimeConfiguration asset = new AssetRuntimeConfiguration();
            asset.config = config;



            WriteToJsonFile(assetpath, asset);

            return assetpath;
        }

        public static T ReadConfig<T>(string assetpath) where T : new()
        {

            AssetRuntimeConfiguration asset;


            asset = ReadFromJsonFile<AssetRuntimeConfiguration>(assetpath);

            // Throws ApplicationException when the stored timestamp fails CheckTime, before the
            // inner config is parsed at all.
            AssetHelpers.CheckTime(asset.timestamp);


            // config was deserialized into an object field, so it holds a JSON token. ToString
            // gives its JSON back, and a second, typed pass builds T.
            return JsonConvert.DeserializeObject<T>(asset.config.ToString());
        }

        public static void WriteToJsonFile<T>(string filePath, T objectToWrite, bool append = false) where T : new()
        {
            TextWriter writer = null;
            try
            {
                var contentsToWriteToFile = JsonConvert.SerializeObject(objectToWrite);
                // With the default append=false the file is overwritten. With true, the new
                // ciphertext would follow the old one in the same file.
                writer = new StreamWriter(filePath, append);
                writer.Write(AesOperation.EncryptString(contentsToWriteToFile));
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        public static T ReadFromJsonFile<T>(string filePath) where T : new()
        {
            TextReader reader = null;
            try
            {
                reader = new StreamReader(filePath);
                return JsonConvert.DeserializeObject<T>(AesOperation.DecryptString(reader.ReadToEnd()));
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }
    }
}
