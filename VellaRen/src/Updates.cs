/*
 * Checks a fixed manifest address for the latest release and parses the reply into an
 * UpdateRelease. CheckAsync fetches the manifest within bounded time and size, and Parse checks
 * its schema and version. ParseVersion enforces the strict three-part version that both the
 * manifest and the release's download address depend on. IsDue decides from the settings whether
 * an automatic check should run now.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VellaRen
{
    /// <summary>
    /// Holds only the manifest's version text. Version and DownloadUrl are recomputed on each
    /// access and throw InvalidDataException if the text isn't a strict three-part version.
    /// </summary>
    public sealed class UpdateRelease
    {
        public string VersionText { get; set; }
        public Version Version { get { return UpdateService.ParseVersion(VersionText); } }
        public string DownloadUrl { get { return "https://updates.example/downloads/rally/" + Version.ToString(3) + "/Rally-" + Version.ToString(3) + "-Windows.zip"; } }
    }

    public static class UpdateService
    {
        public const string ManifestUrl = "https://updates.example/downloads/rally/latest.json";
        public static Version CurrentVersion { get { Version v = typeof(UpdateService).Assembly.GetName().Version; return new Version(v.Major, v.Minor, v.Build); } }

        public static Version ParseVersion(string value)
        {
            Version version;
            if (value == null || !Regex.IsMatch(value, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z") || !Version.TryParse(value, out version) || version.ToString(3) != value)
                throw new InvalidDataException("The update information isn't valid.");
            return version;
        }

        public static UpdateRelease Parse(string json)
        {
            // The same 8,192-byte limit as the download, applied here as well to text passed in
            // directly.
            if (json == null || Encoding.UTF8.GetByteCount(json) > 8192) throw new InvalidDataException("Update information is too large.");
            // InvalidDataException messages raised inside pass through unchanged; any other
            // failure while reading the JSON becomes the generic invalid message.
            try
            {
                var manifest = DirectStores.Object(Storage.Json().DeserializeObject(json));
                // The schema must come back as a boxed int equal to 1; any other type or value is
                // unsupported.
                if (!(DirectStores.Value(manifest, "schema") is int) || (int)DirectStores.Value(manifest, "schema") != 1)
                    throw new InvalidDataException("The update information isn't supported.");
                string version = DirectStores.Value(manifest, "version") as string;
                ParseVersion(version);
                return new UpdateRelease { VersionText = version };
            }
            catch (InvalidDataException) { throw; }
            catch { throw new InvalidDataException("The update information isn't valid."); }
        }

        /// <summary>
        /// A check is due when auto-checking is on and one of three holds: there was no earlier
        /// check, the last check lies in the future (the clock moved back), or 24 hours have
        /// passed. For example, a check 25 hours ago is due, but one 10 hours ago isn't.
        /// </summary>
        public static bool IsDue(Settings settings, DateTime utcNow)
        {
            return settings.AutoCheckUpdates && (settings.LastUpdateCheckUtc == DateTime.MinValue || settings.LastUpdateCheckUtc > utcNow || utcNow - settings.LastUpdateCheckUtc >= TimeSpan.FromHours(24));
        }

        public static async Task<UpdateRelease> CheckAsync(CancellationToken cancel, HttpMessageHandler handler = null)
        {
            // Without a supplied handler, redirects and cookies are off, so a 3xx reply fails the
            // success check below instead of being followed.
            using (var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate }))
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // With ResponseHeadersRead, this timeout covers only receiving the headers; the
                // body has its own 8-second wait below.
                client.Timeout = TimeSpan.FromSeconds(8);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Rally/" + CurrentVersion.ToString(3));
                client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    long? declared = response.Content.Headers.ContentLength;
                    // A missing Content-Length leaves this null, which never compares greater, so
                    // ReadLimited's running count bounds the body.
                    if (declared > 8192) throw new InvalidDataException("Update information is too large.");
                    Task<string> reading = ReadLimited(response.Content, cancel);
                    // If the delay wins, the read is abandoned. Cancellation ends the delay early,
                    // and that case surfaces as OperationCanceledException rather than a timeout.
                    if (await Task.WhenAny(reading, Task.Delay(8000, cancel)).ConfigureAwait(false) != reading)
                    {
                        ObserveFault(reading);
                        cancel.ThrowIfCancellationRequested();
                        throw new TimeoutException("The update server took too long to respond.");
                    }
                    return Parse(await reading.ConfigureAwait(false));
                }
            }
        }

        private static async Task<string> ReadLimited(HttpContent content, CancellationToken cancel)
        {
            using (Stream stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[1024]; int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
                {
                    // Stops as soon as the total would pass 8,192 bytes, before copying the chunk.
                    // The decoding below is strict UTF-8 and throws on invalid bytes.
                    if (memory.Length + count > 8192) throw new InvalidDataException("Update information is too large.");
                    memory.Write(buffer, 0, count);
                }
                return new UTF8Encoding(false, true).GetString(memory.ToArray());
            }
        }

        /// <summary>
        /// The continuation reads the abandoned task's exception, so a later failure of that task
        /// counts as observed.
        /// </summary>
        private static void ObserveFault(Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
