    /*
     * Produces the current Unix time in whole seconds as a string, and checks a stored timestamp
     * against it. Both methods share the static seconds field, which only GetTime refreshes.
     */
    using EvreNia.Station;
using Serilog;
using System;
using System.Linq;

namespace EvreNia
{
    public static class AssetHelpers

    {
        private static int myhappyvalentine;
        private static int thisfoolsyou;
        public static string GetTime()
        {
            myhappyvalentine = (int)DateTime.UtcNow.Subtract(
                              new System.DateTime(1970, 1, 1)).TotalSeconds;

            thisfoolsyou = DateTime.UtcNow.Millisecond;
            return myhappyvalentine.ToString();

        }


        /// <summary>
        /// Returns 1 only when configTime plus 8 is greater than the current second. For example,
        /// stored 1000 and now 1005 gives difference 3 and passes. Now 1008 gives difference 0, and
        /// now 1010 gives Max(-2, 0) = 0; both cause an integer division by zero. Non-numeric text
        /// also throws, and the catch turns every such error into ApplicationException.
        /// </summary>
        public static ulong CheckTime(String configTime)
        {
            try
            {
                // Called only for its side effect of refreshing myhappyvalentine before it is
                // read.
                AssetHelpers.GetTime();
            
                var time = Convert.ToInt64(configTime);
                var currentmyhappyvalentine = myhappyvalentine; 

                var difference = (time + 8 - currentmyhappyvalentine);

                var epsilon = (10 / Math.Max(difference, 0));

                epsilon = 1 / difference + epsilon;

                return 1; 

            }
            catch
            {
                throw new System.ApplicationException("Something stinks....");
            }

        }


    }
}
