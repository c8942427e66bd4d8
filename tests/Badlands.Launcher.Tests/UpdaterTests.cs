/*
 * Tests Updater.CheckAsync. It asks an IVelopackUpdates whether this is an install, checks for an
 * update, downloads any it finds, and returns an (outcome, release, failure) tuple. Updates is a
 * scripted IVelopackUpdates whose ApplyUpdatesAndRestart throws, so reaching Applying proves that
 * CheckAsync itself never applies the update. The last theory wires the real Velopack
 * UpdateManager to a SignedFeedSource over a LocalSite and checks both a well-signed feed and a
 * feed signed with another key.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Badlands.Launcher;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace Badlands.Launcher.Tests
{
    public class UpdaterTests
    {
        private static readonly VelopackAsset Release = new VelopackAsset { PackageId = "BadlandsTCG", FileName = "BadlandsTCG-2.0.0-full.nupkg" };

        private sealed class Updates : IVelopackUpdates
        {
            public bool Installed = true;
            public UpdateInfo Found;
            public Exception Fails;
            public bool Downloaded;
            public bool IsInstalled => Installed;
            /// <summary>
            /// When Fails is set, the check returns a faulted task, so the exception surfaces when
            /// CheckAsync awaits it.
            /// </summary>
            public Task<UpdateInfo> CheckForUpdatesAsync() => Fails != null ? Task.FromException<UpdateInfo>(Fails) : Task.FromResult(Found);
            /// <summary>
            /// Records that a download happened and reports full progress at once.
            /// </summary>
            public Task DownloadUpdatesAsync(UpdateInfo update, Action<int> progress) { Downloaded = true; progress(100); return Task.CompletedTask; }
            public void ApplyUpdatesAndRestart(VelopackAsset release) => throw new InvalidOperationException("not the decision's to do");
        }

        [Fact]
        public async Task AnInstallThatIsNotOneChecksNothing()
        {
            // Fails is also set, so any check would end as Failed. Getting NotInstalled shows the
            // check is never made.
            var updates = new Updates { Installed = false, Fails = new Exception("checked") };
            Assert.Equal(CheckOutcome.NotInstalled, (await new Updater(updates).CheckAsync(_ => { })).outcome);
        }

        [Fact]
        public async Task NoUpdateIsUpToDate()
        {
            // Found stays null, which means no update, so the outcome is UpToDate with no release
            // and no failure.
            var (outcome, release, failure) = await new Updater(new Updates()).CheckAsync(_ => { });
            Assert.Equal((CheckOutcome.UpToDate, (VelopackAsset)null, (Exception)null), (outcome, release, failure));
        }

        [Fact]
        public async Task AnUpdateIsDownloadedThenApplying()
        {
            var updates = new Updates { Found = new UpdateInfo(Release, false, null, new VelopackAsset[0]) };
            var (outcome, release, _) = await new Updater(updates).CheckAsync(_ => { });
            Assert.True(updates.Downloaded);
            Assert.Equal((CheckOutcome.Applying, Release), (outcome, release));
        }

        [Fact]
        public async Task AnUnreachableBucketAnywhereInTheFailureIsUnreachable()
        {
            // The BucketUnreachableException is two levels down, inside an
            // InvalidOperationException inside an AggregateException. CheckAsync still finds it,
            // and it returns the outer exception unchanged as the failure.
            var wrapped = new AggregateException(new InvalidOperationException("wrapped", new BucketUnreachableException("down", null)));
            var (outcome, _, failure) = await new Updater(new Updates { Fails = wrapped }).CheckAsync(_ => { });
            Assert.Equal(CheckOutcome.Unreachable, outcome);
            Assert.Same(wrapped, failure);
        }

        [Fact]
        public async Task ARefusedReleaseFails()
        {
            // Any other failure, such as a refused release, becomes Failed, and the exception is
            // passed through as it is.
            var refused = new ReleaseRefusedException("not signed");
            var (outcome, _, failure) = await new Updater(new Updates { Fails = refused }).CheckAsync(_ => { });
            Assert.Equal((CheckOutcome.Failed, (Exception)refused), (outcome, failure));
        }

        /// <summary>The launcher's own join: Velopack over the signed feed, on an install Velopack is told of.</summary>
        [Theory]
        [InlineData(true, "Applying")]
        [InlineData(false, "Failed")]
        public async Task AnInstalledLauncherChecksTheSignedFeed(bool signedWithItsKey, string expected)
        {
            // A temporary packages folder for the locator, deleted in the finally.
            var packages = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                using (var key = RSA.Create(2048))
                using (var other = RSA.Create(2048))
                using (var site = new LocalSite())
                {
                    // The source below always verifies with key, so the feed signed with other is
                    // refused.
                    site.Files["/releases/windows/release.json"] = ReleaseEnvelopeTests.Signed(
                        SignedFeedSourceTests.Feed("2.0.0", "BadlandsTCG-2.0.0-full.nupkg"), signedWithItsKey ? key : other);
                    site.Files["/releases/windows/BadlandsTCG-2.0.0-full.nupkg"] = SignedFeedSourceTests.Package;
                    // The locator reports BadlandsTCG 1.0.0 as installed, so the feed's 2.0.0
                    // counts as an update that gets downloaded from the same site.
                    var manager = new UpdateManager(new SignedFeedSource(new HttpClient(), site.Url, site.Url, key), null,
                        new TestVelopackLocator("BadlandsTCG", "1.0.0", packages, null));

                    // VelopackUpdates adapts the UpdateManager to the IVelopackUpdates interface
                    // that Updater uses.
                    var (outcome, release, failure) = await new Updater(new VelopackUpdates(manager)).CheckAsync(_ => { });

                    // The outcome is compared by name because the expected value comes from
                    // InlineData as a string.
                    Assert.Equal(expected, outcome.ToString());
                    if (signedWithItsKey) Assert.Equal("2.0.0", release.Version.ToString());
                    else Assert.IsType<ReleaseRefusedException>(failure);
                }
            }
            finally { Directory.Delete(packages, true); }
        }
    }
}
