/*
 * Collects broker activity counters in static fields and writes them out as daily JSON snapshot
 * files. The counters are the number of client connections, per-topic subscription and publish
 * counts, and the bytes sent and received. Every change and every serialization goes through the
 * single statsLock. Each call of UpdateDBAsync appends a snapshot to the file for lastUpdateDate.
 * When CheckDateChange reports a new UTC day, it first appends a snapshot to the previous day's
 * file and calls ResetStatistics. A file is a JSON array: the first write creates it, and later
 * writes replace its closing bracket. CurrentStats returns the same snapshot shape as a string
 * without touching any file.
 */
using Newtonsoft.Json;


namespace EvreNia.Station

{
    public static class BrokerStatsAccumulator
    {
        /// <summary>
        /// Connections counted since the last reset. Together with the fields below it forms one
        /// day's snapshot, and ResetStatistics zeroes all of them.
        /// </summary>
        private static int totalClientsConnected = 0;
        private static Dictionary<string, int> topicSubscriptionCounts = new Dictionary<string, int>();
        private static Dictionary<string, int> topicPublishCounts = new Dictionary<string, int>();
        private static long totalBytesSent = 0;
        private static long totalBytesReceived = 0;
        /// <summary>
        /// The UTC calendar day the current counters belong to. CheckDateChange advances it, and
        /// UpdateDBAsync uses it to pick the daily file names.
        /// </summary>
        private static DateTime lastUpdateDate = DateTime.UtcNow.Date;
        // Clients connect, subscribe and publish on several threads at once, so every change of
        // the counters above, and every serialization of the dictionaries, holds this lock.
        private static readonly object statsLock = new object();




        public static async Task IncrementClientConnectionAsync()
        {

            lock (statsLock)
            {
                totalClientsConnected++;
            }
        }


        public static async Task IncrementSubscriptionAsync(string topic)
        {
          

            lock (statsLock)
            {
                if (!topicSubscriptionCounts.ContainsKey(topic))
                {
                    // A topic seen for the first time is inserted at 0, so the increment below
                    // leaves it at 1. Publish counts follow the same rule.
                    topicSubscriptionCounts[topic] = 0;
                }
                topicSubscriptionCounts[topic]++;
            }


        }

        public static async Task IncrementPublishAsync(string topic)
        {
           

            lock (statsLock)
            {
                if (!topicPublishCounts.ContainsKey(topic))
                {
                    topicPublishCounts[topic] = 0;
                }
                topicPublishCounts[topic]++;
            }
           
        }



        /// <summary>
        /// Adds the given amount to the running total under the lock. Nothing checks the sign, so a
        /// negative value lowers the total.
        /// </summary>
        public static void UpdateBytesSent(long bytes)
        {


            lock (statsLock)
            {
                totalBytesSent += bytes;
            }


        }

        public static void UpdateBytesReceived(long bytes)
        {

            lock (statsLock)
            {
                totalBytesReceived += bytes;
            }

        }


        private static bool CheckDateChange()
        {
            DateTime currentDay = DateTime.UtcNow.Date;
            // Only the date part is compared, so any later call in the same UTC day returns false.
            // A clock that moves backwards also returns false and leaves lastUpdateDate unchanged.
            if (currentDay > lastUpdateDate)
            {
                lastUpdateDate = currentDay;
                return true; // Date has changed
            }
            return false; // Date is the same
        }


        public static async Task UpdateDBAsync()
        {
           
                // Suppose lastUpdateDate is day D and the first call comes on day D+1.
                // CheckDateChange sets it to D+1, and the counters gathered so far go to the file
                // for D. The reset then follows, and the file for D+1 receives a snapshot of
                // zeroed counters.
                if (CheckDateChange())
                {
                // Write statistics for the previous day to its own file
                await WriteToFileAsync(lastUpdateDate.AddDays(-1));

                // Reset statistics for the new day
                ResetStatistics();
                }
                // Write current day statistics to its own file
                await WriteToFileAsync(lastUpdateDate);
          
        }


        /// <summary>
        /// The dictionaries are cleared in place rather than replaced, so every reference to them
        /// keeps seeing the live, now empty, counts.
        /// </summary>
        private static void ResetStatistics()
        {
            lock (statsLock)
            {
                totalClientsConnected = 0;
                topicSubscriptionCounts.Clear();
                topicPublishCounts.Clear();
                totalBytesSent = 0;
                totalBytesReceived = 0;
            }
        }

        public static string CurrentStats()
        {
            var currentTime = DateTimeOffset.UtcNow;
            long currentEpochSeconds = currentTime.ToUnixTimeSeconds();

            // The scalar counters are copied into the object as it is built. The two dictionaries
            // are held by reference and read only while serializing, which is why serialization
            // runs inside the lock.
            var current = new
            {
                EpochSeconds = currentEpochSeconds,
                TotalClientsConnected = totalClientsConnected,
                TopicSubscriptions = topicSubscriptionCounts,
                TopicPublishes = topicPublishCounts,
                BytesSent = totalBytesSent,
                BytesReceived = totalBytesReceived
            };

            lock (statsLock)
            {
                return JsonConvert.SerializeObject(current, Formatting.Indented);
            }
        }

        private static async Task WriteToFileAsync(DateTime date)
        {
         

            // The name carries an eight-digit year-month-day stamp, so all snapshots of one day
            // land in one file under StationRuntime.ConfigPathStats.
            string filename = $"FluxCapacitorStats_{date:yyyyMMdd}.json";
            string path = Path.Combine(StationRuntime.ConfigPathStats, filename);

            var currentTime = DateTimeOffset.UtcNow;
            long currentEpochSeconds = currentTime.ToUnixTimeSeconds();

            var current = new
            {
                EpochSeconds = currentEpochSeconds,
                TotalClientsConnected = totalClientsConnected,
                TopicSubscriptions = topicSubscriptionCounts,
                TopicPublishes = topicPublishCounts,
                BytesSent = totalBytesSent,
                BytesReceived = totalBytesReceived
            };

            string jsonData;
            lock (statsLock)
            {
                jsonData = JsonConvert.SerializeObject(current, Formatting.Indented);
            }

            // The first write of a day creates the file as a one-element array, "[" + snapshot +
            // "]". AppendToJsonArrayAsync relies on that trailing bracket.
            if (!File.Exists(path))
            {

                string jsonArray = "[" + jsonData + "]";
                await File.WriteAllTextAsync(path, jsonArray);

            }
            else
            {
                await AppendToJsonArrayAsync(path, jsonData);
            }

        }


        private static async Task AppendToJsonArrayAsync(string filePath, string jsonData)
        {

            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite))
            {
                // Positions on the last byte, the closing "]", so the write below overwrites it.
                // For example, "[{A}]" becomes "[{A}," + newline + "{B}]", which is still a valid
                // array.
                fileStream.Seek(-1, SeekOrigin.End);

                using (StreamWriter writer = new StreamWriter(fileStream))
                {
                    await writer.WriteAsync("," + Environment.NewLine + jsonData + "]");
                }
            }
        }



    }
}
