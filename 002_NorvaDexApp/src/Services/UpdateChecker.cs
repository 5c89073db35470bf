using System.Net.Http.Json;
using System.Text.Json;

namespace NorvaDex.App.Services;

/// <summary>
/// Checks the public update manifest for a newer build than the one running,
/// and downloads and hands a newer APK to the Android package installer.
/// </summary>
public class UpdateChecker
{
    private static readonly string LatestJsonUrl = Environment.GetEnvironmentVariable("NORVADEX_UPDATE_MANIFEST_URL") ?? "https://updates.example/downloads/latest-android.json";

    /// <summary>
    /// Returns update info if a newer version is available, or null if already
    /// on the latest (or if the check failed - swallowed so a network blip never
    /// crashes the app).
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var info = JsonSerializer.Deserialize<UpdateInfo>(
                await http.GetStringAsync(LatestJsonUrl),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (info == null) return null;

            return IsNewer(info.Version, AppVersion.Display) ? info : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the APK with byte-level progress reporting and resume support:
    /// a non-zero resumeFromByte requests only the remaining bytes via a Range
    /// header and appends them when the server answers with partial content.
    /// The copy runs as a background task that is polled every 250 ms, so
    /// progress is reported from the poll loop rather than from inside the
    /// write path.
    /// </summary>
    private static async Task DownloadWithProgressAsync(HttpClient http, string url, string destPath, Action<DownloadProgress>? onProgress, long resumeFromByte = 0)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (resumeFromByte > 0)
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFromByte, null);

        // ResponseHeadersRead lets the body stream during the copy instead of being buffered
        // first, so progress can move.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // Resume only if the server honored the Range header; a plain 200 sends the whole file,
        // which then overwrites rather than appends.
        bool isResuming = resumeFromByte > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        // On a resumed 206 the total comes from Content-Range (the full file size), since
        // Content-Length there counts only the remaining bytes; on a fresh download it is
        // Content-Length, and either may be null.
        long? totalBytes = isResuming ? response.Content.Headers.ContentRange?.Length : response.Content.Headers.ContentLength;
        // Counting starts at the resume offset so reported bytes cover the whole file, not just
        // this attempt.
        long startingBytes = isResuming ? resumeFromByte : 0;

        await using var fileStream = new FileStream(
            destPath,
            isResuming ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None);

        // The byte count comes from the CountingStream wrapper; the poll loop
        // reports it until the copy task finishes, then reports once more.
        var counting = new CountingStream(fileStream, startingBytes);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var copyTask = response.Content.CopyToAsync(counting);

        // Polls every 250 ms until the copy finishes; a copy failure surfaces at the await below.
        while (await Task.WhenAny(copyTask, Task.Delay(250)) != copyTask)
            ReportProgress();
        await copyTask;
        // Final report so the last value matches the completed byte count.
        ReportProgress();

        void ReportProgress()
        {
            long currentBytes = counting.BytesWritten;
            double seconds = stopwatch.Elapsed.TotalSeconds;
            // Speed counts only bytes fetched in this attempt, e.g. resuming at 4,000,000 and
            // reaching 6,000,000 after 2 s gives 1,000,000 B/s.
            double bytesPerSecond = seconds > 0 ? (currentBytes - startingBytes) / seconds : 0;
            onProgress?.Invoke(new DownloadProgress(currentBytes, totalBytes, bytesPerSecond));
        }
    }

    /// <summary>
    /// Counts every byte written through it without changing any other behavior -
    /// lets the download loop above echo progress via a generic Action instead of
    /// assuming a stream shape. The counter is updated and read with Interlocked.
    /// </summary>
    private sealed class CountingStream : Stream
    {
        private readonly Stream _inner;
        private long _bytesWritten;

        public CountingStream(Stream inner, long startingBytes = 0)
        {
            _inner = inner;
            _bytesWritten = startingBytes;
        }

        /// <summary>Total bytes written through this stream so far, including any starting offset.</summary>
        public long BytesWritten => Interlocked.Read(ref _bytesWritten);

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush() => _inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
            // Counted only after the inner write returns, so a failed write adds nothing.
            Interlocked.Add(ref _bytesWritten, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await _inner.WriteAsync(buffer, cancellationToken);
            Interlocked.Add(ref _bytesWritten, buffer.Length);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            await _inner.DisposeAsync();
            await base.DisposeAsync();
        }
    }

    /// <summary>
    /// Retries the download if the device loses connectivity mid-way (the APK is
    /// sideloaded, so there is no store-managed resume). If the file already
    /// exists from a previous, interrupted attempt at the same version, only the
    /// missing bytes get requested via a Range header rather than re-downloading
    /// the whole APK. Only network-related failures are retried, and only while
    /// the device reports no internet access - otherwise the exception propagates
    /// immediately rather than spinning forever.
    /// </summary>
    private static async Task DownloadWithResumeAsync(string destPath, string version, Func<long, Task> attempt, Action<string>? onStatusChanged)
    {
        // Resume only makes sense against the same file the interrupted attempt
        // was fetching, so a marker file records the manifest version the
        // partial download belongs to.
        string markerPath = destPath + ".resumeinfo";
        string? expectedKey = null;
        if (File.Exists(markerPath))
            expectedKey = await File.ReadAllTextAsync(markerPath);

        // A missing marker reads as null and never matches, so any existing file is discarded and
        // the download starts fresh.
        if (expectedKey != version)
        {
            // Leftover from a different version's attempt (or no marker at all) -
            // don't try to resume it, since those are different files.
            if (File.Exists(destPath))
                File.Delete(destPath);

            await File.WriteAllTextAsync(markerPath, version);
        }

        while (true)
        {
            // The current file length is the resume offset, so each retry continues from whatever
            // the last attempt wrote.
            long resumeFromByte = File.Exists(destPath) ? new FileInfo(destPath).Length : 0;

            try
            {
                await attempt(resumeFromByte);

                // Completed - no longer needed. Keep the APK itself on success so
                // reopening Settings later doesn't re-download it from scratch.
                File.Delete(markerPath);
                return;
            }
            catch (Exception ex) when (
                ex is HttpRequestException ||
                ex is IOException ||
                ex is TaskCanceledException ||
                ex is System.Net.Sockets.SocketException)
            {
                // Still online means waiting won't fix it - let the failure through.
                if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
                    throw;

                onStatusChanged?.Invoke("Waiting for connection…");
                await WaitForConnectivityAsync();
                onStatusChanged?.Invoke("Reconnected - resuming download…");
            }
        }
    }

    /// <summary>
    /// Returns once the device reports network connectivity, either immediately
    /// (already online) or as soon as ConnectivityChanged fires with access.
    /// </summary>
    private static Task WaitForConnectivityAsync()
    {
        if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            return Task.CompletedTask;

        // TrySetResult keeps a second event that fires before unsubscription from throwing.
        var tcs = new TaskCompletionSource();
        EventHandler<ConnectivityChangedEventArgs>? handler = null;
        handler = (_, args) =>
        {
            if (args.NetworkAccess != NetworkAccess.Internet)
                return;

            // Unsubscribes on the first online event so the handler runs once and the handler
            // reference is not kept.
            Connectivity.Current.ConnectivityChanged -= handler;
            tcs.TrySetResult();
        };
        Connectivity.Current.ConnectivityChanged += handler;
        return tcs.Task;
    }

    /// <summary>
    /// Compares major.minor.build as the manifest uses 3-part versions
    /// (e.g. 1.49.0 vs 1.50.0). Anything we can't parse counts as not-newer,
    /// so a bad manifest value fails safely rather than nagging forever.
    /// </summary>
    private static bool IsNewer(string remoteVersion, string localVersion)
    {
        // Unparseable versions count as not newer, so no update is offered.
        if (!Version.TryParse(remoteVersion, out var remote) ||
            !Version.TryParse(localVersion, out var local))
            return false;

        // Missing parts parse as -1, so they are clamped to 0; "1.50" then compares equal to
        // "1.50.0", and a fourth part is ignored.
        Version remoteNormalized = new(remote.Major, Math.Max(remote.Minor, 0), Math.Max(remote.Build, 0));
        Version localNormalized = new(local.Major, Math.Max(local.Minor, 0), Math.Max(local.Build, 0));
        return remoteNormalized > localNormalized;
    }

    /// <summary>
    /// Hashes the downloaded APK and compares it against the manifest's Hash
    /// field. Deletes the file and throws on mismatch - a half-written or
    /// tampered APK must not be handed to the installer.
    /// </summary>
    private static async Task VerifyIntegrityOrThrowAsync(string filePath, string expectedHashHex)
    {
        // An empty or missing expected hash is treated as a mismatch, so an unverifiable file is
        // never installed.
        if (string.IsNullOrWhiteSpace(expectedHashHex))
        {
            File.Delete(filePath);
            throw new InvalidOperationException("Update download failed integrity check - try again or download manually from updates.example");
        }

        byte[] actualHash;
        // The stream is closed before the hash check so the file can be deleted on a mismatch.
        await using (var stream = File.OpenRead(filePath))
        {
            actualHash = await System.Security.Cryptography.SHA256.HashDataAsync(stream);
        }
        string actual = Convert.ToHexString(actualHash);

        // Hex is compared ignoring case because ToHexString returns uppercase while the manifest
        // may use lowercase.
        if (!string.Equals(actual, expectedHashHex.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(filePath);
            throw new InvalidOperationException("Update download failed integrity check - try again or download manually from updates.example");
        }
    }

    /// <summary>
    /// Downloads the APK into cache and hands it to the system package installer
    /// via a FileProvider content URI. The user must already have granted this app
    /// "Install unknown apps" permission, same as any sideloaded APK.
    /// </summary>
    public async Task DownloadAndInstallAsync(UpdateInfo info, Action<string>? onStatusChanged = null, Action<DownloadProgress>? onProgress = null)
    {
        var context = global::Android.App.Application.Context;

        // The install permission check runs before downloading, so no bytes are fetched when the
        // installer would be refused.
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            // Android 8+ needs the per-app "install unknown apps" toggle; if it is
            // off, open the system screen for it and stop here.
            if (!context.PackageManager!.CanRequestPackageInstalls())
            {
                var settingsIntent = new global::Android.Content.Intent(
                    global::Android.Provider.Settings.ActionManageUnknownAppSources,
                    global::Android.Net.Uri.Parse($"package:{context.PackageName}"));
                settingsIntent.AddFlags(global::Android.Content.ActivityFlags.NewTask);
                context.StartActivity(settingsIntent);

                throw new InvalidOperationException(
                    "NorvaDex needs permission to install updates - enable \"Allow from this source\" in the screen that just opened, then try Update again.");
            }
        }

        onStatusChanged?.Invoke("Downloading new version…");

        var apkPath = Path.Combine(context.CacheDir!.AbsolutePath, "NorvaDex-Update.apk");

        // AndroidMessageHandler rather than a stock HttpClient handler, so the
        // download runs over Android's native network stack.
        using var http = new HttpClient(new Xamarin.Android.Net.AndroidMessageHandler());
        await DownloadWithResumeAsync(
            apkPath,
            info.Version,
            resumeFromByte => DownloadWithProgressAsync(http, info.Url, apkPath, onProgress, resumeFromByte),
            onStatusChanged);

        onStatusChanged?.Invoke("Verifying download…");
        // Verified before the installer opens; a mismatch deletes the file and throws, so no
        // install intent is sent.
        await VerifyIntegrityOrThrowAsync(apkPath, info.Hash);
        onStatusChanged?.Invoke("Opening installer…");

        var apkFile    = new Java.IO.File(apkPath);
        var contentUri = AndroidX.Core.Content.FileProvider.GetUriForFile(
            context,
            $"{context.PackageName}.fileprovider",
            apkFile)
            ?? throw new InvalidOperationException("Couldn't prepare the downloaded update for installation.");

        var installIntent = new global::Android.Content.Intent(global::Android.Content.Intent.ActionView);
        installIntent.SetDataAndType(contentUri, "application/vnd.android.package-archive");
        // The installer runs in another app and can only read the content URI through this grant.
        installIntent.AddFlags(global::Android.Content.ActivityFlags.GrantReadUriPermission);
        // NewTask is required because the intent starts from the application context, not from an
        // activity.
        installIntent.AddFlags(global::Android.Content.ActivityFlags.NewTask);
        context.StartActivity(installIntent);
    }
}
