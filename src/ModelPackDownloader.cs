/*
 * Downloads model packs from a configured base URL into local directories and checks every file
 * against a SHA-256 hash from a per-pack manifest. DownloadPacksAsync validates the base URL, then
 * fetches and validates every manifest before writing anything. It sums their sizes for a
 * disk-space check and a shared progress total, and only then walks each file. Files already on
 * disk with a matching hash are skipped. Other files go through DownloadAndVerifyFileAsync, which
 * streams into a ".part" file, resumes with a Range request when it can, and renames the file into
 * place only after its hash matches. Failures surface as ModelDownloadException, while
 * cancellation propagates unchanged.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SottoVox;

/// <summary>
/// One instance keeps a single HttpClient and uses it for all manifest and file requests it makes.
/// </summary>
public sealed class ModelPackDownloader
{
    public const string PackVersionSegment = "v1";

    /// <summary>
    /// Total tries per file when the downloaded bytes fail the hash check; HTTP and I/O errors are
    /// not retried.
    /// </summary>
    private const int MaxHashAttempts = 2;
    /// <summary>
    /// Compared against a manifest's min_app_version; for example a manifest requiring "0.2.0" is
    /// rejected because 0.2.0 &gt; 0.1.0.
    /// </summary>
    private static readonly Version AppVersion = new(0, 1, 0);
    /// <summary>
    /// Case-insensitive matching still lets the explicit snake_case names on the manifest classes
    /// bind.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;

    public ModelPackDownloader(HttpClient? httpClient = null)
    {
        // A caller-supplied client is used as given; otherwise a fresh client gets a 30-minute
        // timeout.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>
    /// Accepts https:// URLs and loopback http:// URLs.
    /// </summary>
    public static Uri ValidateBaseUrl(string? rawBaseUrl)
    {
        // Null and whitespace-only input both collapse to empty, so both hit the "not set" error.
        var raw = (rawBaseUrl ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            throw new ModelDownloadException(
                "ModelBaseUrl is not set in config.json.");
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var baseUri))
        {
            throw new ModelDownloadException(
                "ModelBaseUrl in config.json is not a valid URL.");
        }

        var isHttps = baseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        var isLoopbackHttp = baseUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && baseUri.IsLoopback;
        if (!isHttps && !isLoopbackHttp)
        {
            throw new ModelDownloadException(
                "ModelBaseUrl in config.json must use https://.");
        }

        if (!raw.EndsWith('/'))
        {
            baseUri = new Uri(raw + "/");
        }

        return baseUri;
    }

    public async Task DownloadPacksAsync(
        string configuredBaseUrl,
        IReadOnlyList<PackDownloadRequest> packs,
        IProgress<PackDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // An empty request list returns before the URL is even validated, so a missing
        // ModelBaseUrl is not reported in that case.
        if (packs.Count == 0)
        {
            return;
        }

        var baseUri = ValidateBaseUrl(configuredBaseUrl);

        var resolved = new List<(PackDownloadRequest Pack, PackManifest Manifest, Uri PackBaseUri)>(packs.Count);
        long grandTotalBytes = 0;

        // First pass: every manifest is fetched and validated up front, so a bad manifest for any
        // pack aborts before a single file is written.
        foreach (var pack in packs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new PackDownloadProgress(pack.DisplayName, 0, 0, $"Checking {pack.DisplayName}..."));

            // The pack id is escaped so it stays one path segment inside the URL.
            var packBaseUri = new Uri(
                baseUri,
                $"packs/{Uri.EscapeDataString(pack.PackId)}/{PackVersionSegment}/");
            var manifestUri = new Uri(packBaseUri, "manifest.json");
            var manifest = await FetchAndValidateManifestAsync(
                manifestUri, pack.PackId, cancellationToken).ConfigureAwait(false);
            grandTotalBytes += manifest.EffectiveTotalBytes;
            resolved.Add((pack, manifest, packBaseUri));
        }

        // Disk space is checked once, for the combined size of all packs, on the drive holding the
        // first pack's destination.
        CheckFreeDiskSpace(packs[0].DestinationDirectory, grandTotalBytes);

        // Running byte count of finished files across all packs. Progress is reported against
        // grandTotalBytes rather than per pack.
        long completedBeforeCurrent = 0;

        foreach (var (pack, manifest, packBaseUri) in resolved)
        {
            Directory.CreateDirectory(pack.DestinationDirectory);

            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var fileName = file.EffectivePath;
                var finalPath = Path.Combine(pack.DestinationDirectory, fileName);

                // An existing file with the expected hash counts as done without any network
                // request. An existing file that does not match is downloaded again and later
                // overwritten.
                if (File.Exists(finalPath))
                {
                    var existingHash = await ComputeSha256HexAsync(finalPath, cancellationToken)
                        .ConfigureAwait(false);
                    // The Sha256 value has already passed IsValidSha256Hex during manifest
                    // validation, so it is non-null here.
                    if (existingHash.Equals(file.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Progress advances by the manifest's byte count, not the file's measured
                        // length. For example, files of 100 and 250 bytes move
                        // completedBeforeCurrent from 0 to 100 to 350.
                        completedBeforeCurrent += file.Bytes;
                        progress?.Report(new PackDownloadProgress(
                            pack.DisplayName, completedBeforeCurrent, grandTotalBytes, "Verified"));
                        continue;
                    }
                }

                // The file name is escaped as a single segment and resolved under the pack's
                // versioned folder.
                var fileUri = new Uri(packBaseUri, Uri.EscapeDataString(fileName));
                await DownloadAndVerifyFileAsync(
                    fileUri, finalPath, file, pack.DisplayName,
                    completedBeforeCurrent, grandTotalBytes, progress, cancellationToken)
                    .ConfigureAwait(false);

                completedBeforeCurrent += file.Bytes;
                progress?.Report(new PackDownloadProgress(
                    pack.DisplayName, completedBeforeCurrent, grandTotalBytes, "Verified"));
            }

            // Keep a copy of the verified manifest inside the pack directory.
            if (pack.PackId.Equals("en-noise", StringComparison.OrdinalIgnoreCase))
            {
                var manifestCopy = Path.Combine(pack.DestinationDirectory, "manifest.verified.json");
                var manifestWriteOptions = new JsonSerializerOptions { WriteIndented = true };
                var jsonText = JsonSerializer.Serialize(manifest, manifestWriteOptions);
                await File.WriteAllTextAsync(
                    manifestCopy,
                    jsonText,
                    new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Downloads one manifest, then enforces its rules: files are listed, pack_id matches, the app
    /// version is high enough, and each entry has a plain file name, a positive size and a
    /// 64-hex-digit hash.
    /// </summary>
    private async Task<PackManifest> FetchAndValidateManifestAsync(
        Uri manifestUri,
        string expectedPackId,
        CancellationToken cancellationToken)
    {
        Log.Info($"Fetching model manifest from {manifestUri}");

        HttpResponseMessage response;
        try
        {
            // ResponseContentRead buffers the whole body before returning. The manifest is
            // expected to be small, unlike the model files.
            response = await _http.GetAsync(manifestUri, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unwrapped so callers can tell it apart from network
            // failures; HttpClient timeouts also take this path.
            throw;
        }
        catch (Exception ex)
        {
            throw new ModelDownloadException($"Could not reach {manifestUri.Host}: {ex.Message}", ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new ModelDownloadException(
                    $"Manifest request failed with HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).");
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            PackManifest? manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<PackManifest>(json, ManifestJsonOptions);
            }
            catch (JsonException ex)
            {
                throw new ModelDownloadException("Model manifest is not valid JSON.", ex);
            }

            if (manifest == null || manifest.Files == null || manifest.Files.Count == 0)
            {
                throw new ModelDownloadException("Model manifest lists no files.");
            }

            // A blank pack_id is accepted; only a present, differing value is rejected, compared
            // case-insensitively after trimming.
            if (!string.IsNullOrWhiteSpace(manifest.PackId)
                && !manifest.PackId.Trim().Equals(expectedPackId, StringComparison.OrdinalIgnoreCase))
            {
                throw new ModelDownloadException(
                    $"Manifest pack_id '{manifest.PackId}' does not match requested pack '{expectedPackId}'.");
            }

            // A min_app_version that does not parse as a Version is ignored rather than rejected.
            if (!string.IsNullOrWhiteSpace(manifest.MinAppVersion)
                && Version.TryParse(manifest.MinAppVersion.Trim(), out var requiredVersion)
                && requiredVersion > AppVersion)
            {
                throw new ModelDownloadException("Update SottoVox to use this model.");
            }

            foreach (var entry in manifest.Files)
            {
                var fileName = entry.EffectivePath;
                // Each name must be a single file name: no slashes of either kind, no "..", not
                // rooted, and unchanged by Path.GetFileName. This keeps Path.Combine in the
                // destination directory.
                if (string.IsNullOrWhiteSpace(fileName)
                    || fileName.Contains('/')
                    || fileName.Contains('\\')
                    || fileName.Contains("..")
                    || Path.IsPathRooted(fileName)
                    || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
                {
                    throw new ModelDownloadException($"Manifest contains an unsafe file name: '{fileName}'.");
                }

                if (entry.Bytes <= 0)
                {
                    throw new ModelDownloadException($"Manifest file '{fileName}' has an invalid byte size.");
                }

                if (!IsValidSha256Hex(entry.Sha256))
                {
                    throw new ModelDownloadException(
                        $"Manifest file '{fileName}' is missing a valid SHA-256 hash.");
                }
            }

            return manifest;
        }
    }

    private async Task DownloadAndVerifyFileAsync(
        Uri fileUri,
        string finalPath,
        ManifestFileEntry file,
        string packDisplayName,
        long completedBeforeFile,
        long grandTotalBytes,
        IProgress<PackDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The download goes to a sibling ".part" file, so the final name only ever appears via the
        // rename after a matching hash.
        var partPath = finalPath + ".part";

        for (int attempt = 1; attempt <= MaxHashAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // A leftover .part from an earlier interrupted run is resumed. For example, 40
                // bytes of a 100-byte file sends "Range: bytes=40-".
                long existingLength = 0;
                if (File.Exists(partPath))
                {
                    existingLength = new FileInfo(partPath).Length;
                    // A .part that is already as long as the expected size, or longer, cannot be
                    // resumed meaningfully, so it is discarded and the file restarts from byte 0.
                    if (existingLength >= file.Bytes)
                    {
                        TryDeleteFile(partPath);
                        existingLength = 0;
                    }
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, fileUri);
                if (existingLength > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(existingLength, null);
                }

                // ResponseHeadersRead lets the body stream to disk instead of being buffered in
                // memory.
                using var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);

                if (response.StatusCode != HttpStatusCode.OK
                    && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    throw new ModelDownloadException(
                        $"Download failed for {file.EffectivePath} with HTTP {(int)response.StatusCode}.");
                }

                // Bytes are appended only when the server answered 206 to a Range request. A 200
                // means the full body is coming, so the partial file is dropped and recreated.
                bool append = existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (existingLength > 0 && response.StatusCode == HttpStatusCode.OK)
                {
                    Log.Info($"Server returned 200 on Range request for {file.EffectivePath}; restarting file from byte 0.");
                    TryDeleteFile(partPath);
                    existingLength = 0;
                }

                long writtenForFile = existingLength;

                using (var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false))
                using (var localStream = new FileStream(
                    partPath,
                    append ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 64 * 1024,
                    useAsync: true))
                {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = await remoteStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await localStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                            .ConfigureAwait(false);
                        writtenForFile += read;
                        progress?.Report(new PackDownloadProgress(
                            packDisplayName,
                            Math.Min(completedBeforeFile + writtenForFile, grandTotalBytes),
                            grandTotalBytes,
                            "Downloading"));
                    }

                    // The stream is flushed and closed before hashing, so the hash reads every
                    // written byte.
                    await localStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                progress?.Report(new PackDownloadProgress(
                    packDisplayName,
                    Math.Min(completedBeforeFile + writtenForFile, grandTotalBytes),
                    grandTotalBytes,
                    "Verifying"));

                var actualHash = await ComputeSha256HexAsync(partPath, cancellationToken)
                    .ConfigureAwait(false);

                if (actualHash.Equals(file.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Overwrite replaces an existing final file whose hash did not match earlier.
                    File.Move(partPath, finalPath, overwrite: true);
                    Log.Info($"Verified {file.EffectivePath} (SHA-256 {actualHash[..12]}..., {file.Bytes} bytes).");
                    break;
                }

                // A mismatched .part is deleted so the next attempt starts from byte 0 instead of
                // resuming corrupt data.
                TryDeleteFile(partPath);
                Log.Warn($"SHA-256 mismatch for {file.EffectivePath} on attempt {attempt}/{MaxHashAttempts}: "
                    + $"expected {file.Sha256}, got {actualHash}.");

                if (attempt == MaxHashAttempts)
                {
                    throw new ModelDownloadException($"{packDisplayName} could not be verified.");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation discards the partial file, so a cancelled download does not resume
                // next time. Other failures leave the .part in place for a later resume.
                TryDeleteFile(partPath);
                throw;
            }
            catch (ModelDownloadException)
            {
                // Keeps HTTP-status and verification errors from being wrapped again by the
                // generic handler below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, such as a dropped connection or a disk write failure, ends the
                // loop instead of retrying.
                throw new ModelDownloadException($"Download interrupted for {file.EffectivePath}: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Throws only when the drive reports itself ready and has less than the required bytes plus a
    /// 32 MiB margin. Any other error while probing the drive is ignored.
    /// </summary>
    private static void CheckFreeDiskSpace(string destinationDirectory, long requiredBytes)
    {
        try
        {
            var fullPath = Path.GetFullPath(destinationDirectory);
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(root))
            {
                return;
            }

            var drive = new DriveInfo(root);
            var overhead = 32L * 1024 * 1024;
            long needed = requiredBytes + overhead;
            if (drive.IsReady && drive.AvailableFreeSpace < needed)
            {
                // The message reports the size without the margin. For example, 100 MiB required
                // fails below 132 MiB free but says "needs 100 MB".
                double neededMb = Math.Ceiling(requiredBytes / (1024.0 * 1024.0));
                double freeMb = Math.Floor(drive.AvailableFreeSpace / (1024.0 * 1024.0));
                throw new ModelDownloadException(
                    $"Not enough free space on {drive.Name}: needs {neededMb:F0} MB, {freeMb:F0} MB available.");
            }
        }
        catch (ModelDownloadException)
        {
            throw;
        }
        catch
        {
            // Best-effort only; the download itself will fail clearly if space runs out.
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex digits. Callers compare case-insensitively, so a manifest hash in
    /// uppercase still matches.
    /// </summary>
    private static async Task<string> ComputeSha256HexAsync(string path, CancellationToken cancellationToken)
    {
        using var sha = SHA256.Create();
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        var hash = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// True only for exactly 64 hex digits after trimming surrounding whitespace, in either case.
    /// </summary>
    private static bool IsValidSha256Hex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.Length != 64)
        {
            return false;
        }

        foreach (var c in trimmed)
        {
            bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!isHex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Errors such as a locked or already removed file are swallowed, so cleanup never replaces the
    /// exception being handled.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deserialized shape of manifest.json. Files defaults to an empty list, but an explicit JSON
    /// null still yields null, which the validation above rejects.
    /// </summary>
    private sealed class PackManifest
    {
        [JsonPropertyName("pack_id")]
        public string? PackId { get; set; }

        [JsonPropertyName("min_app_version")]
        public string? MinAppVersion { get; set; }

        [JsonPropertyName("total_bytes")]
        public long TotalBytes { get; set; }

        [JsonPropertyName("files")]
        public List<ManifestFileEntry> Files { get; set; } = new();

        /// <summary>
        /// Uses total_bytes when it is positive; otherwise sums the files. For example, total_bytes
        /// 0 with files of 100 and 250 bytes gives 350.
        /// </summary>
        [JsonIgnore]
        public long EffectiveTotalBytes => TotalBytes > 0
            ? TotalBytes
            : Files.Sum(f => f.Bytes);
    }

    private sealed class ManifestFileEntry
    {
        [JsonPropertyName("path")]
        public string? Path { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("bytes")]
        public long Bytes { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("content_type")]
        public string? ContentType { get; set; }

        /// <summary>
        /// Prefers "path" and falls back to "name" when path is blank, trimming the result. An
        /// entry with neither gives an empty string, which manifest validation rejects.
        /// </summary>
        [JsonIgnore]
        public string EffectivePath => (string.IsNullOrWhiteSpace(Path) ? Name ?? string.Empty : Path).Trim();
    }
}
