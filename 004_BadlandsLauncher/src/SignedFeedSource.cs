/*
 * Implements Velopack's update source against the launcher's own endpoints. GetReleaseFeed fetches
 * the release object from the origin and accepts it only if ReleaseEnvelope.Open verifies it with
 * the given RSA key, then parses the verified payload as a Velopack feed. DownloadReleaseEntry
 * streams a named package from the CDN's package folder into a local file and reports
 * whole-percent progress. Both go through Send, which turns transport failures and timeouts into
 * BucketUnreachableException. Non-200 answers, bad signatures and unparseable payloads become
 * ReleaseRefusedException, and Updater searches a failure's chain for the first of these two
 * types.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Badlands.Launcher
{
    /// <summary>A release feed on the launcher's own endpoint: a signed announcement, made over package bytes.</summary>
    internal sealed class SignedFeedSource : IUpdateSource
    {
        private readonly HttpClient web;
        private readonly string origin, cdn;
        private readonly RSA key;

        public SignedFeedSource(HttpClient web, string origin, string cdn, RSA key)
        {
            this.web = web;
            this.origin = origin.TrimEnd('/');
            this.cdn = cdn.TrimEnd('/');
            this.key = key;
        }

        public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel, Guid? stagingId = null, VelopackAsset latestLocalRelease = null)
        {
            var url = origin + "/" + ReleaseSite.ReleaseObject;
            byte[] announcement;
            // ResponseContentRead buffers the whole announcement before the status is checked,
            // because the full bytes are needed for signature verification anyway.
            using (var response = await Send(url, HttpCompletionOption.ResponseContentRead, CancellationToken.None))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new ReleaseRefusedException(url + " answered " + (int)response.StatusCode);
                announcement = await response.Content.ReadAsByteArrayAsync();
            }

            // Open returns null both for bytes that are not an envelope and for a signature this
            // key rejects, so only verified payload bytes ever reach FromJson.
            var payload = ReleaseEnvelope.Open(announcement, key)
                ?? throw new ReleaseRefusedException(url + " is not a release signed by this launcher's key");

            // The strict decoder throws on invalid UTF-8, and this catch reports that the same way
            // as a feed that fails to parse.
            try { return VelopackAssetFeed.FromJson(new System.Text.UTF8Encoding(false, true).GetString(payload)); }
            catch (Exception ex) { throw new ReleaseRefusedException(url + " carries a payload that is not a Velopack feed: " + ex.Message); }
        }

        public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default)
        {
            // Escaping keeps the name one path segment: a "/" becomes "%2F", so the request stays
            // under PackageFolder.
            var name = Uri.EscapeDataString(releaseEntry.FileName);              /* one resource segment */
            var url = cdn + "/" + ReleaseSite.PackageFolder + name;

            // ResponseHeadersRead hands back the response before the body arrives, so the package
            // streams to disk instead of being held in memory.
            using (var response = await Send(url, HttpCompletionOption.ResponseHeadersRead, cancelToken))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new ReleaseRefusedException(url + " answered " + (int)response.StatusCode);

                var total = response.Content.Headers.ContentLength ?? releaseEntry.Size;         /* the feed's size is the fallback */
                try
                {
                    using (var body = await response.Content.ReadAsStreamAsync())
                    using (var file = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920];
                        long done = 0;
                        int last = -1;

                        for (int read; (read = await body.ReadAsync(buffer, 0, buffer.Length, cancelToken)) > 0;)
                        {
                            await file.WriteAsync(buffer, 0, read, cancelToken);
                            done += read;

                            // With a total of 1,000,000 and 81,920 bytes done, 8,192,000 /
                            // 1,000,000 gives 8. Math.Min caps the value at 100 if more arrives
                            // than announced, and a total of 0 reports 0 throughout.
                            var percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                            // The callback fires only when the percentage changes, not once per 80
                            // KiB chunk.
                            if (percent != last) progress(last = percent);
                        }
                    }
                }
                catch (IOException ex) when (!(ex is FileNotFoundException))
                {
                    // A FileNotFoundException propagates unchanged, while other I/O failures
                    // during the copy are reported as the bucket being unreachable.
                    throw new BucketUnreachableException(url + " stopped answering: " + ex.Message, ex);
                }
            }
        }

        private async Task<HttpResponseMessage> Send(string url, HttpCompletionOption completion, CancellationToken cancel)
        {
            // A TaskCanceledException is treated as a timeout only when the caller did not cancel;
            // a requested cancellation passes through as it is.
            try { return await web.GetAsync(url, completion, cancel); }
            catch (HttpRequestException ex) { throw new BucketUnreachableException(url + " did not answer: " + ex.Message, ex); }
            catch (TaskCanceledException ex) when (!cancel.IsCancellationRequested)
            { throw new BucketUnreachableException(url + " did not answer in time", ex); }
        }
    }

    /// <summary>The bucket could not be reached.</summary>
    internal sealed class BucketUnreachableException : Exception
    {
        public BucketUnreachableException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>A release was offered and refused: not signed right, or not what was promised.</summary>
    internal sealed class ReleaseRefusedException : Exception
    {
        public ReleaseRefusedException(string message) : base(message) { }
    }
}
