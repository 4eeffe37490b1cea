/*
 * Downloads a vendor's release catalogue, changelogs and installers over HTTPS, limited to one
 * fixed host and path prefix. Every request goes through GetAsync, which checks each URL and each
 * redirect target with ValidateUrl before it is followed. ReadAsync buffers small bodies up to a
 * byte limit. FetchAsync produces the sorted release list. ChangelogAsync and DownloadAsync take
 * one of those releases, check its size and SHA-256 hash, and DownloadAsync stores the installer
 * in a per-version cache folder.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuavoTia.Setup;

internal sealed class UpdateClient : IDisposable
{
    public const string TableUrl = "https://quavotia.com/obs-plugin/table.json";
    private readonly HttpClient _http;

    public UpdateClient(HttpMessageHandler? handler = null)
    {
        // Automatic redirects are turned off on the default handler so that 3xx responses reach
        // GetAsync, which validates each hop itself; a caller-supplied handler is used as given.
        _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("QuavoTiaMaintenance/0.2");
    }

    public static Uri ValidateUrl(string address)
    {
        // Rejects anything but an absolute HTTPS URL on the fixed host and port 443 with no user
        // info, query or fragment, under the fixed path prefix. The path must also be unchanged by
        // unescaping, so any percent-encoded path is refused.
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps ||
            !uri.Host.Equals("quavotia.com", StringComparison.OrdinalIgnoreCase) || uri.Port != 443 ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
            !string.IsNullOrEmpty(uri.Query) || !uri.AbsolutePath.StartsWith("/obs-plugin/", StringComparison.Ordinal) ||
            Uri.UnescapeDataString(uri.AbsolutePath) != uri.AbsolutePath)
            throw new InvalidDataException("Only QuavoTia HTTPS update URLs are permitted.");
        return uri;
    }

    private async Task<byte[]> ReadAsync(string url, long maximum, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await GetAsync(url, cancellationToken);
        using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream output = new();
        byte[] buffer = new byte[32 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // The limit is checked before each write, so the buffer never grows past the maximum;
            // a body of exactly the maximum is accepted.
            if (output.Length + read > maximum) throw new InvalidDataException("Response exceeds its size limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private async Task<HttpResponseMessage> GetAsync(string url, CancellationToken token)
    {
        Uri next = ValidateUrl(url);
        // Allows at most four requests: the first plus three redirects. A fourth redirect in a row
        // ends the loop and throws below.
        for (int i = 0; i < 4; i++)
        {
            HttpResponseMessage response = await _http.GetAsync(next, HttpCompletionOption.ResponseHeadersRead, token);
            int code = (int)response.StatusCode;
            if (code is >= 300 and < 400)
            {
                Uri? location = response.Headers.Location;
                response.Dispose();
                if (location is null) throw new InvalidDataException("Invalid update redirect.");
                // A relative Location is resolved against the current URL, then revalidated, so a
                // redirect off the allowed host or prefix throws.
                next = ValidateUrl(new Uri(next, location).AbsoluteUri);
                continue;
            }
            // On a non-success status the response is disposed before the exception propagates, so
            // no connection is left open.
            try { response.EnsureSuccessStatusCode(); return response; }
            catch { response.Dispose(); throw; }
        }
        throw new InvalidDataException("Too many update redirects.");
    }

    public async Task<List<ReleaseInfo>> FetchAsync(CancellationToken token = default)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 20-second limit is linked to the caller's token; whichever cancels first stops the
        // read.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        ReleaseTable table = JsonSerializer.Deserialize<ReleaseTable>(await ReadAsync(TableUrl, 4 * 1024 * 1024, timeout.Token), JsonFiles.Options)
        ?? throw new InvalidDataException("Empty update catalogue.");
        if (table.SchemaVersion != 1 || table.Product != "quavotia-obs" || table.Releases is null || table.Releases.Count > 1000)
            throw new InvalidDataException("Unsupported update catalogue.");
        foreach (ReleaseInfo release in table.Releases)
        {
            if (release is null) throw new InvalidDataException("Invalid release entry.");
            release.Validate(downloads: true);
        }
        // Two entries with the same version string make the distinct count smaller than the list
        // count.
        if (table.Releases.Select(r => r.Version).Distinct().Count() != table.Releases.Count)
            throw new InvalidDataException("Duplicate release versions.");
        List<ReleaseInfo> sorted = table.Releases.OrderByDescending(r => Versions.Parse(r.Version)).ToList();
        // After the descending sort, the catalogue's latest version must equal the first entry. If
        // the list is empty, this passes only when the latest version is null.
        if (table.LatestVersion != sorted.FirstOrDefault()?.Version)
            throw new InvalidDataException("Inconsistent latest release.");
        return sorted;
    }

    public async Task<string> ChangelogAsync(ReleaseInfo release, CancellationToken token = default)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        release.Validate(downloads: true);
        byte[] data = await ReadAsync(release.Changelog!.Url, 256 * 1024, timeout.Token);
        Verify(data.Length, Convert.ToHexString(SHA256.HashData(data)), release.Changelog);
        // The decoder throws on invalid UTF-8 instead of substituting replacement characters.
        return new UTF8Encoding(false, true).GetString(data);
    }

    public async Task<string> DownloadAsync(ReleaseInfo release, string cacheRoot, CancellationToken token = default)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        // The parameter is replaced by the linked token, so every later call also stops after ten
        // minutes.
        token = timeout.Token;
        release.Validate(downloads: true);
        if (release.MaintenanceProtocol != 1) throw new InvalidDataException("This release needs a newer maintenance application. Download the current installer from quavotia.com.");
        string directory = Path.Combine(cacheRoot, release.Version);
        Directory.CreateDirectory(directory);
        string target = Path.Combine(directory, "SeldaVio.exe");
        // A cached file whose size and hash already match is reused without any network request;
        // only the metadata file is rewritten.
        if (File.Exists(target) && new FileInfo(target).Length == release.Installer.SizeBytes &&
            JsonFiles.Hash(target).Equals(release.Installer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            JsonFiles.Write(Path.Combine(directory, "release.json"), release);
            return target;
        }
        // The GUID name together with CreateNew gives each attempt its own file, so a concurrent
        // or stale attempt is never overwritten.
        string partial = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using HttpResponseMessage response = await GetAsync(release.Installer.Url, token);
            // A declared Content-Length that differs from the metadata is rejected before any
            // bytes are read; a missing length is allowed and the loop below enforces the limit.
            if (response.Content.Headers.ContentLength is { } length && length != release.Installer.SizeBytes)
                throw new InvalidDataException("Download length does not match release metadata.");
            using (Stream input = await response.Content.ReadAsStreamAsync(token))
            using (FileStream output = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            {
                byte[] buffer = new byte[64 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    if (output.Length + read > release.Installer.SizeBytes) throw new InvalidDataException("Download is larger than expected.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                }
                await output.FlushAsync(token);
                // Flush(true) also asks the OS to write its buffers to disk before the file is
                // hashed and moved.
                output.Flush(true);
            }
            Verify(new FileInfo(partial).Length, JsonFiles.Hash(partial), release.Installer);
            // The target is replaced only after verification passes; a failed check leaves any
            // existing installer in place.
            File.Move(partial, target, true);
            JsonFiles.Write(Path.Combine(directory, "release.json"), release);
            return target;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    private static void Verify(long size, string hash, ReleaseAsset asset)
    {
        // Convert.ToHexString returns uppercase hex, so the hash comparison ignores case to accept
        // lowercase catalogue values.
        if (size != asset.SizeBytes || !hash.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Download verification failed. The installed plugin was not changed.");
    }

    public void Dispose() => _http.Dispose();
}
