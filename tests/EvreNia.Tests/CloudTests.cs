using EvreNia.Cloud;
using EvreNia.Station;
using Firebase.Auth;
using Firebase.Database;
using Xunit;

namespace EvreNia.Tests
{
    [Collection("Station")]
    public class CloudTests
    {
        private const string User = "demo@evrenia.test";
        private readonly StationFixture station;

        public CloudTests(StationFixture station)
        {
            this.station = station;
        }

        // The login is static, so the steps after it stay in this one test.
        [Fact]
        public async Task LoginListInstallSparrowAndUninstallThroughTheAccount()
        {
            // These values were captured by the fixture before any login.
            Assert.False(station.SparrowBeforeLogin);
            Assert.StartsWith("You were kicked", station.ListBeforeLogin);
            // A user with no accounts: the login fails and leaves no account to report to.
            Assert.Equal("EvreNia Boss told me your password is not valid! 😭", station.LoginWithoutAccounts);
            Assert.False(station.SparrowWithoutAccount);
            Assert.StartsWith("Not a valid e-mail", await station.Command("-L notanemail x"));
            Assert.Equal("Login Done! 👍 Current account selected is Demo Workshop", await station.Command($"-L {User} demo-password"));
            // A wrong password afterwards must not end the open session.
            Assert.Equal("EvreNia Boss told me your password is not valid! 😭", await station.Command($"-L {User} wrong"));
            Assert.EndsWith("Machine you have 0/0", await station.Command("-l"));
            // Before a quantity is stored, the install is refused.
            Assert.StartsWith("You weren't able to install Machine", await station.Command("-I Machine"));

            var link = await new FirebaseAuthProvider(new FirebaseConfig("")).SignInWithEmailAndPasswordAsync(User, "demo-password");
            var db = new FirebaseClient("", new FirebaseOptions { AuthTokenAsyncFactory = () => Task.FromResult(link.FirebaseToken) });
            // Stores a quantity of 1 for the Machine model, after which the install of 1.0.0 is
            // expected to succeed.
            await db.Child("accountsAssetModels/acc1/assets/Machine/models/full/quantity").PutAsync("1");
            string reply = await station.Command("-I Machine 1.0.0");
            // The asset id is the first word of the reply, split at spaces and dots, that parses
            // as a GUID.
            string id = reply.Split(' ', '.').First(Helpers.Helpers.IsGuid);
            Assert.StartsWith("Your Machine was installed with version 1.0.0", reply);
            Assert.True(File.Exists(Path.Combine(StationRuntime.ConfigAssetLocation, id, "machine.sh")));
            Assert.StartsWith("AssetHelp: Machine: a simulated machine", await station.Command($"-assetHelp {id}"));
            // The count moves from 0/0 before the quantity was stored, to 1/1 after the install,
            // and to 0/1 after the uninstall.
            Assert.EndsWith("Machine you have 1/1", await station.Command("-l"));

            await new BlockChainCaptainSparrow().Invoke();
            // The Sparrow job must have written at least one entry under this station's id.
            Assert.NotEmpty(await db.Child($"Sparrow/accounts/acc1/{StationRuntime.id}").OnceAsync<object>());

            Assert.StartsWith("Your Machine was successfully uninstalled", await station.Command($"-U {id}"));
            Assert.False(Directory.Exists(Path.Combine(StationRuntime.ConfigAssetLocation, id)));
            Assert.EndsWith("Machine you have 0/1", await station.Command("-l"));
        }

        [Fact]
        public async Task StoreInstallNeedsPaymentAndItsUninstallIsConfirmed()
        {
            // A fresh token on each run means a payment marked in another run cannot apply.
            string token = Guid.NewGuid().ToString("N");
            Assert.StartsWith("You weren't able to install Machine", await station.Command($"-It Machine {token}"));
            // Marks the token as paid, so the second install goes through.
            CalrorelAPI.Content.Asset.MarkPaid(token, "Machine");
            Assert.StartsWith("Your Machine was installed", await station.Command($"-It Machine {token}"));
            Assert.NotNull(StationRuntime.Assets.Find("Machine"));
            Assert.StartsWith("Your Machine was successfully uninstalled", await station.Command($"-Ut Machine {token}"));
            Assert.Null(StationRuntime.Assets.Find("Machine"));
        }
    }
}
