/*
 * Reads and writes JSON metadata, hashes files, and checks release metadata. ReleaseInfo.Validate
 * checks fields and, when asked, download sizes, checksums and URL paths. Versions supplies the
 * three-part version rules used throughout. ReleaseChoice merges the bundled release with
 * published ones, and ReleaseNotes picks the releases that lie between an installed version and a
 * target.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuavoTia.Setup;

internal static class JsonFiles
{
    /// <summary>
    /// Property names map to snake_case, so SizeBytes reads as size_bytes, and nesting deeper than
    /// 32 levels is rejected.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        MaxDepth = 32
    };

    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), Options)
            ?? throw new InvalidDataException("Empty metadata file.");

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JSON is written to a unique temporary file, flushed to disk, then moved over the
        // target, so the target is only replaced by a fully written file. The finally block
        // deletes the temporary file if the move did not happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Options);
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Hashes are lowercase hex, so callers compare two results with ordinary string equality.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    public static string TextHash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

internal sealed class ReleaseAsset
{
    public string File { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

internal sealed class ReleaseInfo
{
    public int SchemaVersion { get; set; } = 1;
    public string Product { get; set; } = "quavotia-obs";
    public string Version { get; set; } = "";
    public string BuildId { get; set; } = "";
    public string Architecture { get; set; } = "x64";
    public int MaintenanceProtocol { get; set; } = 1;
    public List<string> TestedObsVersions { get; set; } = [];
    public ReleaseAsset Installer { get; set; } = new();
    public ReleaseAsset Changelog { get; set; } = new();
    public string ReleaseManifestUrl { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }

    public void Validate(bool downloads = false)
    {
        // Metadata must be schema 1 for x64 quavotia-obs, with a three-part version, a build ID of
        // 1 to 128 characters, and 1 to 100 tested OBS versions.
        if (SchemaVersion != 1 || Product != "quavotia-obs" || Architecture != "x64"
            || MaintenanceProtocol < 1 || !Versions.IsRelease(Version)
            || string.IsNullOrWhiteSpace(BuildId) || BuildId.Length > 128
            || TestedObsVersions is not { Count: > 0 and <= 100 }
            || TestedObsVersions.Any(v => !Versions.IsObs(v))
            || Installer is null || Changelog is null)
            throw new InvalidDataException("Invalid QuavoTia release metadata.");
        if (!downloads) return;
        ValidateAsset(Installer, 256L * 1024 * 1024);
        ValidateAsset(Changelog, 256L * 1024);
        UpdateClient.ValidateUrl(ReleaseManifestUrl);
        // Only URL paths are compared here, and the rest of each URL is left to
        // UpdateClient.ValidateUrl. For version 2.1.0, the installer must be at
        // /obs-plugin/downloads/2.1.0/SeldaVio.exe.
        var prefix = "/obs-plugin/downloads/" + Version + "/";
        if (new Uri(Installer.Url).AbsolutePath != prefix + "SeldaVio.exe"
            || new Uri(Changelog.Url).AbsolutePath != prefix + "CHANGELOG.md"
            || new Uri(ReleaseManifestUrl).AbsolutePath != prefix + "release.json")
            throw new InvalidDataException("Release download paths do not match its version.");
    }

    private static void ValidateAsset(ReleaseAsset asset, long maximum)
    {
        UpdateClient.ValidateUrl(asset.Url);
        // Sizes must lie between 1 and the maximum, and the checksum must be exactly 64 hex
        // digits.
        if (asset.SizeBytes <= 0 || asset.SizeBytes > maximum || !Regex.IsMatch(asset.Sha256 ?? "",
            @"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            throw new InvalidDataException("Invalid download size or checksum.");
    }
}

internal sealed class ReleaseTable
{
    public int SchemaVersion { get; set; }
    public DateTimeOffset GeneratedAt { get; set; }
    public string Product { get; set; } = "";
    public string? LatestVersion { get; set; }
    public List<ReleaseInfo> Releases { get; set; } = [];
}

internal static class Versions
{
    /// <summary>
    /// Three numeric parts without leading zeros and at most nine digits each, so every part fits
    /// an int. For example, 1.20.3 passes, while 01.2.3 and 1.2 fail.
    /// </summary>
    public static bool IsRelease(string? value) => value is not null && Regex.IsMatch(value,
        @"\A(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    public static bool IsObs(string? value) => value is not null && Version.TryParse(value, out var parsed)
        && parsed.Build >= 0 && parsed.Major > 0;
    public static Version Parse(string value) => IsRelease(value) ? Version.Parse(value) : throw new InvalidDataException("Invalid release version.");
    public static string NormalizeObs(string value) => Version.TryParse(value, out var parsed) && parsed.Build >= 0
        ? $"{parsed.Major}.{parsed.Minor}.{parsed.Build}" : "unknown";
    public static string NormalizeLegacy(string value) => Version.TryParse(value, out var parsed) && parsed.Build >= 0
        ? $"{parsed.Major}.{parsed.Minor}.{parsed.Build}" : "0.1.0";
}

internal sealed record ReleaseChoice(ReleaseInfo Release, bool Bundled)
{
    public override string ToString() => Release.Version + (Bundled ? " (included installer)" : " (download)");

    /// <summary>
    /// A published entry with the bundled version must share its build ID and is then replaced by
    /// the bundled entry. The result is sorted newest first, and Versions.Parse throws on any
    /// invalid version.
    /// </summary>
    public static List<ReleaseChoice> Merge(ReleaseInfo bundled, IEnumerable<ReleaseInfo> published)
    {
        var publishedList = published.ToList();
        if (publishedList.Any(r => r.Version == bundled.Version && r.BuildId != bundled.BuildId))
            throw new InvalidDataException("The published version has a different build ID than this installer. Download the original published installer.");
        return publishedList.Where(r => r.Version != bundled.Version).Select(r => new ReleaseChoice(r, false))
            .Append(new ReleaseChoice(bundled, true)).OrderByDescending(c => Versions.Parse(c.Release.Version)).ToList();
    }
}

internal static class ReleaseNotes
{
    public static List<ReleaseChoice> Since(string installedVersion, ReleaseChoice target, IEnumerable<ReleaseChoice> choices)
    {
        // An installed version that cannot be parsed, or one that is not older than the target,
        // yields only the target.
        if (!Versions.IsRelease(installedVersion) || Versions.Parse(installedVersion) >= Versions.Parse(target.Release.Version))
            return [target];
        // Otherwise each version in the range above the installed one, up to and including the
        // target, is kept once, preferring the bundled entry. For example, installed 1.0.0 and
        // target 1.3.0, with choices 1.1.0 to 1.4.0, give 1.3.0, 1.2.0, 1.1.0.
        return choices.Append(target).Where(c => Versions.Parse(c.Release.Version) > Versions.Parse(installedVersion)
                && Versions.Parse(c.Release.Version) <= Versions.Parse(target.Release.Version))
            .GroupBy(c => c.Release.Version).Select(g => g.OrderByDescending(c => c.Bundled).First())
            .OrderByDescending(c => Versions.Parse(c.Release.Version)).ToList();
    }

    public static string SingleVersion(string notes)
    {
        notes = notes.ReplaceLineEndings("\n");
        // Everything from the first "## Included from " heading onward is cut. That heading must
        // follow a newline, so one on the very first line is kept.
        var marker = notes.IndexOf("\n## Included from ", StringComparison.Ordinal);
        return (marker >= 0 ? notes[..marker] : notes).Trim();
    }
}
