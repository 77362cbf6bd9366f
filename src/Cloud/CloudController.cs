/*
 * Static session holder for a Firebase backend. Init stores the database URL, API key and storage
 * bucket. AuthAtFirebase signs in and, on a first login, opens the database client and loads the
 * user's accounts and selected account. Later calls rely on this shared static state:
 * PrepareAssetList reads the selected account's asset models, the Install methods check quota,
 * download and unzip a package and hand it to StationRuntime, and UninstallAsset removes a
 * deployment and lowers the used counter. Async Firebase calls are blocked on with .Result or
 * Wait, some inside separately started Tasks, so every public method is synchronous. Init must
 * come first, then AuthAtFirebase.
 */
using Firebase.Auth;
using Firebase.Database;
using Firebase.Storage;

using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;
using System;
using Serilog;
using System.Net.Http.Headers;
using CalrorelAPI;

namespace EvreNia.Cloud
{
    public static class CloudController
    {
        /// <summary>
        /// Recreated on every AuthAtFirebase call that gets past the email check.
        /// </summary>
        static FirebaseAuthProvider? Auth { get; set; }

        /// <summary>
        /// The token lambdas in Connect and the storage helpers read this property on each request.
        /// A reconnect that replaces it therefore gives later requests the new token without
        /// rebuilding the client.
        /// </summary>
        static FirebaseAuthLink? AuthLink { get; set; }
        static string? BaseURL { get; set; }

        static string? APIKey { get; set; }

        private static FirebaseClient? client { get; set; }

        private static  FirebaseStorage? Storage { get; set; }
        private static string? StorageLink { get; set; }

        /// <summary>
        /// Set on every user lookup, even on a reconnect. CurrentUser is set only on a first login.
        /// </summary>
        private static User? userAccount { get; set; }

        private static User? CurrentUser { get; set; }

        /// <summary>
        /// Node paths taken from the user's "accounts" array. Each path is loaded into
        /// AccountsOfUser under the same key.
        /// </summary>
        private static List<string>? AccountsID { get; set; }
        private static Dictionary<string, IReadOnlyCollection<FirebaseObject<object>>>? AccountsOfUser{ get; set; }
        /// <summary>
        /// Replaced on each PrepareAssetList call that gets data back. The Install and Uninstall
        /// methods read it right after that call.
        /// </summary>
        public static IReadOnlyCollection<FirebaseObject<object>>? AssetsOfAccount
        {
            get; set;
        }
        /// <summary>
        /// Path read from "selectedAccount". It is used as the key into AccountsOfUser and is
        /// rewritten into the asset-model paths.
        /// </summary>
        private static string? CurrentUserAccount
        {
            get; set;
        }
        /// <summary>
        /// Only stores the values. Nothing is contacted until AuthAtFirebase runs.
        /// </summary>
        public static void Init(string url, string apikey,string storage)
        {
            BaseURL = url;
            APIKey = apikey;
            StorageLink = storage;
           
        }

        /// <summary>
        /// An email that fails the check returns NotAValidEmail without any network call. If the
        /// sign-in or the user lookup fails, the result is LoginFailed and the previous AuthLink
        /// stays in place. With isReconnect set, only AuthLink is refreshed and OkWithReconnect is
        /// returned; the client and the account data are kept.
        /// </summary>
        public static AuthFirebaseFeedback AuthAtFirebase(string email, string password, bool isReconnect = false)
        {
            if (Helpers.Helpers.isEmail(email))
            {

                Auth = new FirebaseAuthProvider(new FirebaseConfig(APIKey));

                // Any sign-in exception is swallowed into null, so that it maps to LoginFailed
                // rather than propagating.
                var task = new Task<FirebaseAuthLink?>(() => { try { return Auth.SignInWithEmailAndPasswordAsync(email, password).Result; } catch { return null; } });
                task.Start();
                var link = task.Result; // a failed sign-in keeps the session already open
                if (link != null)
                {
                    var task2 = new Task<User?>(() => { try { return Auth.GetUserAsync(link.FirebaseToken).Result; } catch { return null; } });
                    task2.Start();
                    task2.Wait();
                    userAccount = task2.Result;
                    if (userAccount != null)
                    {
                        // AuthLink is replaced only after both the sign-in and the user lookup
                        // have succeeded.
                        AuthLink = link;
                       
                        if (!isReconnect)
                        {
                            // Connect must come first, because PrepareAccounts reads through
                            // client. CurrentUser must also be set, because PrepareAccounts builds
                            // its path from CurrentUser.LocalId.
                            Connect();
                            CurrentUser = userAccount;
                            if (!PrepareAccounts()) // save accounts of user to give it for other functions
                                return AuthFirebaseFeedback.LoginFailed;
                            return AuthFirebaseFeedback.Ok;
                        }
                        else
                        {
                            return AuthFirebaseFeedback.OkWithReconnect;
                        }
                        
                    }
                    else
                    {
                        return AuthFirebaseFeedback.LoginFailed;
                    }

                }
                else
                {
                    return AuthFirebaseFeedback.LoginFailed;
                }




            }
            else
            {
                return AuthFirebaseFeedback.NotAValidEmail;
            }

        }
        public enum AuthFirebaseFeedback
        {
            NotAValidEmail,
            LoginFailed,
            OkWithReconnect,
            Ok,
        }


        public static int LinkExpiresIn()
        {
            return AuthLink.ExpiresIn;
        }

        private static void Connect()
        {
            // The token factory is evaluated per request, so the client keeps working after
            // AuthLink is replaced.
            var options = new FirebaseOptions
            {
                AuthTokenAsyncFactory = () => Task.FromResult(AuthLink.FirebaseToken)
            };
            client = new FirebaseClient(BaseURL, options);


        }

        /// <summary>
        /// Scans every child and keeps the object of the last one whose key matches. With no match
        /// it returns "", so a cast to JArray then fails, while a cast to string yields "".
        /// </summary>
        private static object? GetFromKey(IReadOnlyCollection<FirebaseObject<object>> obj, string? key)
        {
            object ret = "";
            foreach (var item in obj)
            {
                if (item.Key.Equals(key))
                {
                    ret = item.Object;
                }
            }

            return ret;
        }
        /// <summary>
        /// Reads users/&lt;LocalId&gt;, expects an "accounts" array of node paths, loads each of
        /// those nodes, and then records selectedAccount. Any exception in that sequence, such as a
        /// missing "accounts" key, returns false.
        /// </summary>
        private static bool PrepareAccounts()
        {
            //Ge users account
            var accounts = client.Child("users/" + CurrentUser.LocalId).OnceAsync<object>().Result;

            if (accounts != null)
            {
                try
                {
                    var accountlist = (JArray)GetFromKey(accounts, "accounts");
                    AccountsID = accountlist.ToObject<string[]>().ToList();
                    // With an empty array, AccountsOfUser is left as it was, but selectedAccount
                    // is still read and the method returns true.
                    if (AccountsID.Count > 0)
                    {
                        AccountsOfUser = new Dictionary<string, IReadOnlyCollection<FirebaseObject<object>>>();
                        foreach (var account in AccountsID)
                        {
                            var account_info = client.Child(account).OnceAsync<object>().Result;
                            // A duplicate ID in the array makes Add throw. The catch below then
                            // returns false.
                            AccountsOfUser.Add(account, account_info);
                        }

                    }

                    CurrentUserAccount = (string)GetFromKey(accounts, "selectedAccount");

                    return true;
                }
                catch { return false; }

               
            }
            else
            {
                return false;
            }
         
        }
    
        /// <summary>
        /// Rewrites the selected account path: "accounts/A1" becomes "accountsAssetModels/A1", and
        /// "&lt;that&gt;/assets" is read. Replace changes every occurrence of "accounts" in the
        /// string. Any exception, including a null CurrentUserAccount before login, returns
        /// NotAllowed.
        /// </summary>
        public static PermissionFirebaseFeedback PrepareAssetList()
        {
            var user_account = CurrentUserAccount;
            try {

                user_account = user_account.Replace("accounts", "accountsAssetModels");
               
                var assets = client.Child(user_account+"/assets").OnceAsync<object>().Result;
                if(assets != null)
                {
                    AssetsOfAccount = assets;
                    return PermissionFirebaseFeedback.Granted;
                }
                else
                {
                    return PermissionFirebaseFeedback.NotConnected;
                }
            }
            catch (Exception e) { 
                return PermissionFirebaseFeedback.NotAllowed; 
            }
            
        }

        public enum PermissionFirebaseFeedback
        {
            Granted,
            NotAllowed,
            NotConnected,
        }

        /// <summary>
        /// Looks up "name" in the selected account's node. Any failure, such as no login or no such
        /// account key, returns "".
        /// </summary>
        public static string GetNameOfCurrentLoggedAccount()
        {
            try { 
            return (string)GetFromKey(AccountsOfUser[CurrentUserAccount], "name");
            }catch { return ""; }
        }


        /*
            ASSET DEPLOYMENT
        */
        public static string getStoragePathZip(string asset, string platform, string version)
        {
            // Reads the version and platform node and returns its "packageFile" value. It returns
            // "" when the key is absent.
            var get_list_storage = client.Child($"/assetsVersions/{asset}/versions/{version}/platform/{platform}").OnceAsync<object>().Result;
            if (get_list_storage != null)
            {
               
                    return (string)GetFromKey(get_list_storage, "packageFile");
                
            }

            return "";
        }
        public static string getMainProcessFile(string asset, string platform, string version)
        {
            // Same node as getStoragePathZip, but reads "executableFileName".
            var get_list_storage = client.Child($"/assetsVersions/{asset}/versions/{version}/platform/{platform}").OnceAsync<object>().Result;
            if (get_list_storage != null)
            {

                return (string)GetFromKey(get_list_storage, "executableFileName");

            }

            return "";
        }

      

        /// <summary>
        /// PutAsync overwrites the node with data. The wait has no timeout, and a failed write
        /// surfaces from Wait as an exception that is rethrown.
        /// </summary>
        public static void SetONFirebase(string node, string data)
        {
            try
            {

                var task = new Task(() => { client.Child(node).PutAsync(data).Wait(); });
                task.Start();
                task.Wait();


            }
            catch (Exception e) { throw e; }


        }

        public static bool ProvideSparrowInfo(string data, string stationID)
        {
            // Needs both a completed first login and a selected account. Without either, nothing
            // is posted and the method returns false.
            if(CurrentUser != null && !string.IsNullOrEmpty(CurrentUserAccount))
            {
               if( PostToFirebase("Sparrow/" + CurrentUserAccount + "/" + stationID, data))
                    return true;
                else
                    return false;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// PostAsync adds a child with a generated key under node. The outer wait allows 6000 ms,
        /// and false means the task had not finished successfully when the check ran. A post that
        /// fails within the window makes Wait throw, and the catch rethrows it, so the caller gets
        /// an exception rather than false.
        /// </summary>
        public static bool PostToFirebase(string node, string data)
        {
            try
            {
                var task = new Task(() => { client.Child(node).PostAsync(data).Wait(6000); });
                task.Start();
                task.Wait(6000);

                if (task.IsCompletedSuccessfully == true)
                    return true;
                else
                    return false;
            }
            catch (Exception e) { throw e; }


        }
        /// <summary>
        /// Cloud access is checked before anything local is touched. When it fails,
        /// NoChangesCantContactCloud is returned and StationRuntime is not called. On a successful
        /// local uninstall, the returned asset type is looked up and its models.full.used value is
        /// written back one lower; for example, 3 becomes 2. The counter is left unchanged when the
        /// asset is not listed.
        /// </summary>
        public static CalrorelAPI.Instances.UninstallFeedback UninstallAsset(string id,out string asset)
        {
            var assetListed = false;
            asset = "";
            int used = 0;
            CalrorelAPI.Instances.UninstallFeedback result = CalrorelAPI.Instances.UninstallFeedback.NoChangesCantContactCloud;
            // This refreshes AssetsOfAccount, which the loop below reads.
            if (PrepareAssetList() == PermissionFirebaseFeedback.Granted)
            {
                CalrorelAPI.Instances.UninstallFeedback feedback = StationRuntime.UninstallAsset(id, out asset);


                 
                    if (feedback == CalrorelAPI.Instances.UninstallFeedback.DoneWithSuccess)
                    {
                        foreach (var item in AssetsOfAccount)
                        {
                            if (item.Key.Equals(asset))
                            {
                                JObject jsonObject = JObject.Parse(item.Object.ToString());

                                // Access the JObject properties and values as needed
                                used = jsonObject.SelectToken("models.full").Value<int>("used");


                                assetListed = true;

                            }
                        }

                        if (assetListed)
                        {
                            used--;
                            setRemainingSlotsFor(asset, "full", used);
                        }
                    }
                    result = feedback;
                
            }
            else
            {
                result = CalrorelAPI.Instances.UninstallFeedback.NoChangesCantContactCloud;

            }
            return result;
           
        }
        /// <summary>
        /// Quota comes from models.full in the asset's entry. With quantity 5 and used 5, the
        /// method returns ""; with used 4, it installs and writes 5. An asset missing from the list
        /// keeps 0 and 0 and returns "". On success it returns the new deployment Guid as a string,
        /// and on every failure it returns "".
        /// </summary>
        public static string InstallAsset(string asset,string version)
        {
          
            int totalcapacity = 0;
            int used = 0;
            if (PrepareAssetList() == PermissionFirebaseFeedback.Granted)
            {
                foreach (var item in AssetsOfAccount)
                {
                    if (item.Key.Equals(asset))
                    {
                        JObject jsonObject = JObject.Parse(item.Object.ToString());

                        // Access the JObject properties and values as needed
                        totalcapacity = jsonObject.SelectToken("models.full").Value<int>("quantity");
                        used = jsonObject.SelectToken("models.full").Value<int>("used");

                    }
                }
                // This asset is given fixed values of 10 and 0, so it always passes the quota
                // test, and no counter is ever written for it.
                if (asset.Equals("docker_sqlserver"))
                { totalcapacity = 10; used = 0; }


                if (totalcapacity > used)
                {
                    // Only assets other than these two are downloaded from storage, using the
                    // package path for the detected operating system.
                    if (!asset.Equals("docker_sqlserver") && !asset.Equals("calrorel_ws_broker"))
                    {
                        string file = getStoragePathZip(asset, CalrorelAPI.SystemDetector.GetOperatingSystemAsset(), version);

                        KeyValuePair<DateTime, byte[]?>? downloadedData = new KeyValuePair<DateTime, byte[]?>(DateTime.MinValue, null);
                        bool downloadSuccess = true;
                        try
                        {
                            // An exception from the metadata lookup, the link lookup or the
                            // download leaves downloadSuccess false, and the method returns "".
                            downloadedData = DownloadFromFirebase(file);
                        }
                        catch
                        {
                            downloadSuccess = false;

                        }

                        if (downloadSuccess == true)
                        {
                            var deploymentId = Guid.NewGuid();
                            // Each deployment gets its own folder under ConfigAssetLocation, named
                            // by the new Guid.
                            var reference = Path.Combine(StationRuntime.ConfigAssetLocation, deploymentId.ToString());
                            var mainprocess = getMainProcessFile(asset, CalrorelAPI.SystemDetector.GetOperatingSystemAsset(), version);
                            // The package is extracted into the folder before InstallAsset is
                            // handed that folder and the main process file name.
                            StationRuntime.UnzipTo(downloadedData.Value.Value, reference);
                            var feedback = StationRuntime.InstallAsset(asset, reference, mainprocess, deploymentId, "", "");
                            if (feedback != Assets.RunningAsset.InstallFeedback.Success)
                                return "";

                            // The counter is raised only after a successful local install, so a
                            // failed install does not use up a slot.
                            used++;

                            setRemainingSlotsFor(asset, "full", used);


                            return deploymentId.ToString();
                        }
                        else
                        {
                           

                            return "";

                        }

                    }
                    else
                    {
                        // No package is downloaded and the main process name is empty. The Guid is
                        // returned only when StationRuntime reports Success.
                        if (asset.Equals("docker_sqlserver"))
                        {
                            var deploymentId = Guid.NewGuid();
                            var reference = Path.Combine(StationRuntime.ConfigAssetLocation, deploymentId.ToString());
                            var mainprocess = "";

                            var feedback = StationRuntime.InstallAsset(asset, reference, mainprocess, deploymentId, "", "");


                            return feedback == Assets.RunningAsset.InstallFeedback.Success ? deploymentId.ToString() : "";
                        }
                        else
                        {
                            // No download and no counter update for this asset. The deployment
                            // Guid is returned.
                            if (asset.Equals("calrorel_ws_broker"))
                            {
                                var deploymentId = Guid.NewGuid();
                                var reference = Path.Combine(StationRuntime.ConfigAssetLocation, deploymentId.ToString());
                                var mainprocess = "";

                                var feedback = StationRuntime.InstallAsset(asset, reference, mainprocess, deploymentId, "", "");




                                return deploymentId.ToString();

                            }
                            else
                            { return ""; }
                        }

                    }

                }
                else
                {
                    return "";
                }

            }
            else
            {
                return "";

            }
        }

        /// <summary>
        /// Runs the same quota check, download, unzip, install and counter steps as InstallAsset,
        /// with the same special cases. Keep both methods in step when changing the flow.
        /// </summary>
        public static string InstallAssetWithToken(string asset, string version)
        {

            int totalcapacity = 0;
            int used = 0;
            if (PrepareAssetList() == PermissionFirebaseFeedback.Granted)
            {
                foreach (var item in AssetsOfAccount)
                {
                    if (item.Key.Equals(asset))
                    {
                        JObject jsonObject = JObject.Parse(item.Object.ToString());

                        // Access the JObject properties and values as needed
                        totalcapacity = jsonObject.SelectToken("models.full").Value<int>("quantity");
                        used = jsonObject.SelectToken("models.full").Value<int>("used");

                    }
                }
                if (asset.Equals("docker_sqlserver"))
                { totalcapacity = 10; used = 0; }


                // The same quota test as in InstallAsset: an asset proceeds only while used is
                // below quantity.
                if (totalcapacity > used)
                {
                    if (!asset.Equals("docker_sqlserver") && !asset.Equals("calrorel_ws_broker"))
                    {
                        string file = getStoragePathZip(asset, CalrorelAPI.SystemDetector.GetOperatingSystemAsset(), version);

                        KeyValuePair<DateTime, byte[]?>? downloadedData = new KeyValuePair<DateTime, byte[]?>(DateTime.MinValue, null);
                        bool downloadSuccess = true;
                        try
                        {
                            downloadedData = DownloadFromFirebase(file);
                        }
                        catch
                        {
                            downloadSuccess = false;

                        }

                        if (downloadSuccess == true)
                        {
                            var deploymentId = Guid.NewGuid();
                            var reference = Path.Combine(StationRuntime.ConfigAssetLocation, deploymentId.ToString());
                            var mainprocess = getMainProcessFile(asset, CalrorelAPI.SystemDetector.GetOperatingSystemAsset(), version);
                            StationRuntime.UnzipTo(downloadedData.Value.Value, reference);
                            var feedback = StationRuntime.InstallAsset(asset, reference, mainprocess, deploymentId, "", "");
                            if (feedback != Assets.RunningAsset.InstallFeedback.Success)
                                return "";

                            // As in InstallAsset, the slot is counted only after the local install
                            // succeeded.
                            used++;

                            setRemainingSlotsFor(asset, "full", used);


                            return deploymentId.ToString();
                        }
                        else
                        {


                            return "";

                        }

                    }
                    else
                    {
                        if (asset.Equals("docker_sqlserver"))
                        {
                            var deploymentId = Guid.NewGuid();
                            var reference = Path.Combine(StationRuntime.ConfigAssetLocation, deploymentId.ToString());
                            var mainprocess = "";

                            var feedback = StationRuntime.InstallAsset(asset, reference, mainprocess, deploymentId, "", "");


                            return feedback == Assets.RunningAsset.InstallFeedback.Success ? deploymentId.ToString() : "";
                        }
                        else
                        {
                            if (asset.Equals("calrorel_ws_broker"))
                            {
                                var deploymentId = Guid.NewGuid();
                                var reference = Path.Combine(StationRuntime.ConfigAssetLocation, deploymentId.ToString());
                                var mainprocess = "";

                                var feedback = StationRuntime.InstallAsset(asset, reference, mainprocess, deploymentId, "", "");




                                return deploymentId.ToString();

                            }
                            else
                            { return ""; }
                        }

                    }

                }
                else
                {
                    return "";
                }

            }
            else
            {
                return "";

            }
        }

        /// <summary>
        /// Builds "accountsAssetModels/&lt;account without
        /// 'accounts/'&gt;/assets/&lt;type&gt;/models/&lt;model&gt;/used" and writes the absolute
        /// count. For example, account "accounts/A1", type "x", model "full" and value 2 write "2"
        /// at accountsAssetModels/A1/assets/x/models/full/used. The model is matched
        /// case-insensitively, so "FULL" also writes under lowercase "full".
        /// </summary>
        private static void setRemainingSlotsFor(string assetType, string usedmodel, int newValue)
        {
            if (usedmodel.ToLower().Equals("full"))
            {
              
                SetONFirebase("accountsAssetModels/" + CurrentUserAccount.Replace("accounts/", "") + "/assets/" + assetType + "/models/full/used", newValue.ToString());
            }
            else
            {
                SetONFirebase("accountsAssetModels/" + CurrentUserAccount.Replace("accounts/", "") + "/assets/" + assetType + "/models/" + usedmodel + "/used", newValue.ToString());
            }
          

        }

        /// <summary>
        /// Builds a new storage instance per call, with the same per-request token factory, and
        /// blocks until the metadata arrives.
        /// </summary>
        private static FirebaseMetaData GetDownloadMetadataFirebase(string node)
        {
            try
            {

                var task = new Task<FirebaseMetaData?>(() =>
                {
                    var options = new FirebaseStorageOptions
                    {
                        AuthTokenAsyncFactory = () => Task.FromResult(AuthLink.FirebaseToken)
                    };

                    var storageInstance = new FirebaseStorage(StorageLink, options);

                    return storageInstance.Child(node).GetMetaDataAsync().Result;

            });

                task.Start();

               

                return task.Result;




            }
            catch (Exception e) { throw e; }



        }

        /// <summary>
        /// Three network steps run in order: the metadata for the timestamp, then the download URL,
        /// then the bytes. It returns the pair of the file's Updated time and its content. A
        /// failure at any step propagates to the caller.
        /// </summary>
        public static KeyValuePair<DateTime,byte[]?> DownloadFromFirebase(string node)
        {
            try
            {
                var data = GetDownloadMetadataFirebase(node);
                var link = GetDownloadLinkFromFirebase(node);
                var task = new Task<byte[]?>(() => {
                    // The bytes are fetched from the resolved download URL with a plain WebClient,
                    // not through the storage client.
                    using var client = new WebClient();
                    return client.DownloadDataTaskAsync(new Uri(link)).Result;

            });

                task.Start();

                

                return new KeyValuePair<DateTime, byte[]?>(data.Updated, task.Result);




            }
            catch (Exception e) { throw e; }



        }

        /// <summary>
        /// Resolves the node to a download URL through a new storage instance and blocks until it
        /// is returned.
        /// </summary>
        public static string GetDownloadLinkFromFirebase(string node)
        {
            try
            {

                var task = new Task<string?>(() =>
                {
                    var options = new FirebaseStorageOptions
                    {
                        AuthTokenAsyncFactory = () => Task.FromResult(AuthLink.FirebaseToken)
                    };

                    var storageInstance = new FirebaseStorage(StorageLink, options);


                    return storageInstance.Child(node).GetDownloadUrlAsync().Result;

            });

                task.Start();

                return task.Result;




            }
            catch (Exception e) { throw e; }



        }



    }

}
