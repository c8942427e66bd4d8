/*
 * Tests SignedFeedSource, a Velopack update source built from an HttpClient, an origin URL, a CDN
 * URL and an RSA key. It reads releases/windows/release.json from the origin and opens it as a
 * signed envelope, and it fetches packages from the CDN. A LocalSite serves whatever bytes its
 * Files dictionary holds under a path. A bad signature and a non-200 answer surface as
 * ReleaseRefusedException, and an origin that does not answer surfaces as
 * BucketUnreachableException. Feed builds a one-asset feed that describes Package, and
 * UpdaterTests reuses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Badlands.Launcher;
using Velopack;
using Xunit;

namespace Badlands.Launcher.Tests
{
    public class SignedFeedSourceTests
    {
        private static readonly RSA Key = RSA.Create(2048);
        /// <summary>
        /// Feed computes its SHA1, SHA256 and Size from these bytes, so a feed it builds matches
        /// exactly what the site serves as the package.
        /// </summary>
        internal static readonly byte[] Package = Encoding.ASCII.GetBytes("a release package's bytes");

        /// <summary>A Velopack feed offering one full package of <see cref="Package"/>'s bytes.</summary>
        internal static string Feed(string version, string fileName)
        {
            // The local function disposes each hash algorithm after use and writes two uppercase
            // hex digits per byte.
            string Hex(HashAlgorithm hash) { using (hash) return string.Concat(hash.ComputeHash(Package).Select(b => b.ToString("X2"))); }
            return "{\"Assets\":[{\"PackageId\":\"BadlandsTCG\",\"Version\":\"" + version + "\",\"Type\":\"Full\",\"FileName\":\"" + fileName +
                   "\",\"SHA1\":\"" + Hex(SHA1.Create()) + "\",\"SHA256\":\"" + Hex(SHA256.Create()) + "\",\"Size\":" + Package.Length + "}]}";
        }

        [Fact]
        public async Task ReadsTheSignedFeedFromTheOrigin()
        {
            using (var site = new LocalSite())
            {
                // The origin is given with a trailing slash here and without one in the other
                // tests, so the source must build release.json's path correctly either way.
                site.Files["/releases/windows/release.json"] = ReleaseEnvelopeTests.Signed(Feed("2.0.0", "BadlandsTCG-2.0.0-full.nupkg"), Key);
                var source = new SignedFeedSource(new HttpClient(), site.Url + "/", site.Url, Key);

                var feed = await source.GetReleaseFeed(null, "BadlandsTCG", "win");

                var asset = Assert.Single(feed.Assets);
                Assert.Equal("2.0.0", asset.Version.ToString());
                Assert.Equal("BadlandsTCG-2.0.0-full.nupkg", asset.FileName);
            }
        }

        [Fact]
        public async Task RefusesAFeedNotSignedWithItsKey()
        {
            using (var site = new LocalSite())
            using (var other = RSA.Create(2048))
            {
                site.Files["/releases/windows/release.json"] = ReleaseEnvelopeTests.Signed(Feed("2.0.0", "p.nupkg"), other);
                var source = new SignedFeedSource(new HttpClient(), site.Url, site.Url, Key);
                await Assert.ThrowsAsync<ReleaseRefusedException>(() => source.GetReleaseFeed(null, "BadlandsTCG", "win"));
            }
        }

        [Fact]
        public async Task RefusesAnOriginThatAnswersOtherThan200()
        {
            using (var site = new LocalSite())
            {
                // Nothing is registered under release.json, so the origin answers with a status
                // other than 200. The source counts that as a refusal, not as an unreachable
                // origin.
                var source = new SignedFeedSource(new HttpClient(), site.Url, site.Url, Key);
                await Assert.ThrowsAsync<ReleaseRefusedException>(() => source.GetReleaseFeed(null, "BadlandsTCG", "win"));
            }
        }

        [Fact]
        public async Task AnOriginThatDoesNotAnswerIsUnreachable()
        {
            // FreePort gives a port that nothing listens on, so the connection to the origin fails
            // outright. That is reported as unreachable rather than refused.
            var source = new SignedFeedSource(new HttpClient(), "http://127.0.0.1:" + LocalSite.FreePort(), "http://127.0.0.1:1", Key);
            await Assert.ThrowsAsync<BucketUnreachableException>(() => source.GetReleaseFeed(null, "BadlandsTCG", "win"));
        }

        [Fact]
        public async Task DownloadsAPackageFromTheCdnUnderItsEscapedName()
        {
            var file = Path.GetTempFileName();
            try
            {
                using (var site = new LocalSite())
                {
                    // The file is stored under the %20-escaped path while the asset's FileName
                    // holds a space. The download only succeeds if the source escapes the name
                    // when it builds the CDN URL.
                    site.Files["/releases/windows/Badlands%20TCG-2.0.0-full.nupkg"] = Package;
                    var source = new SignedFeedSource(new HttpClient(), site.Url, site.Url + "/", Key);
                    var asset = new VelopackAsset { FileName = "Badlands TCG-2.0.0-full.nupkg", Size = Package.Length };
                    // Starting at -1 lets the assert below prove that the progress callback was
                    // called and reached 100.
                    var last = -1;

                    await source.DownloadReleaseEntry(null, asset, file, percent => last = percent);

                    Assert.Equal(Package, File.ReadAllBytes(file));
                    Assert.Equal(100, last);
                }
            }
            finally { File.Delete(file); }
        }
    }
}
