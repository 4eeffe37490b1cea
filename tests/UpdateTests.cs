/*
 * Runs the update client and the engine's online jobs against a local update site that python3
 * starts for each test. Also checks the offline rules for update URLs, release metadata and
 * version choice. The constructor waits for localhost port 443 to accept connections, and Dispose
 * stops the server unless a test killed it first.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace QuavoTia.Setup.Tests;

/// <summary>The online jobs against the update-site stand-in, which each test starts.</summary>
[Collection("machine")]
public class UpdateTests : IDisposable
{
    readonly Process _server = Process.Start(new ProcessStartInfo("python3",
        "\"" + Path.Combine(Built.Stubs, "update-site", "serve.py") + "\"") { UseShellExecute = false })!;
    readonly UpdateClient _client = new();
    readonly SetupEngine _engine = new(new MaintenancePaths(Built.Folder()), executable: Built.Exe);
    readonly string _root = Built.Obs();

    /// <summary>
    /// Polls for up to 10 seconds; a TcpClient that cannot connect throws SocketException, which
    /// counts as not ready yet.
    /// </summary>
    public UpdateTests() => Assert.True(SpinWait.SpinUntil(() =>
    {
        try { using var socket = new TcpClient("localhost", 443); return true; } catch (SocketException) { return false; }
    }, 10_000));

    public void Dispose()
    {
        _client.Dispose();
        if (!_server.HasExited) _server.Kill();
        _server.WaitForExit();
    }

    async Task<ReleaseInfo> Published(string version) => (await _client.FetchAsync()).Single(r => r.Version == version);

    [Fact]
    public async Task CheckForUpdatesListsReleasesWithTheirNotes()
    {
        var releases = await _client.FetchAsync();
        Assert.Equal(["2.2.0", "2.0.0"], releases.Select(r => r.Version));
        // The site publishes 2.2.0 and 2.0.0, and Merge places the embedded 2.1.0 between them,
        // newest first.
        var choices = ReleaseChoice.Merge(_engine.EmbeddedRelease, releases);
        Assert.Equal(["2.2.0 (download)", "2.1.0 (included installer)", "2.0.0 (download)"], choices.Select(c => c.ToString()));
        var notes = ReleaseNotes.SingleVersion(await _client.ChangelogAsync(releases[0]));
        Assert.StartsWith("# QuavoTia OBS plugin 2.2.0", notes);
        Assert.DoesNotContain("Included from", notes);
    }

    [Fact]
    public async Task RollBackToADownloadedReleaseAndRepairFromTheCache()
    {
        _engine.Install(_root);
        // Installing 2.0.0 over the embedded 2.1.0 is a roll-back, which the engine allows; the
        // installed build ID then comes from the downloaded release.
        await _engine.InstallReleaseAsync(_root, await Published("2.0.0"), _client, false);
        var installed = _engine.Installed(_root)!;
        Assert.Equal("2.0.0-source", installed.BuildId);
        var plugin = Path.Combine(_root, "obs-plugins", "64bit", "quavotia-obs.dll");
        File.WriteAllText(plugin, "changed");
        // CachedRelease finds the 2.0.0 package kept from that install, so repair reinstalls it
        // and the plugin returns to zero bytes.
        var cached = _engine.CachedRelease(installed);
        Assert.Equal("2.0.0", cached!.Version);
        await _engine.InstallReleaseAsync(_root, cached, _client, false, repair: true);
        Assert.Equal(0, new FileInfo(plugin).Length);
        // A newer release is never installed by this older application.
        await Assert.ThrowsAsync<IOException>(async () => await _engine.InstallReleaseAsync(_root, await Published("2.2.0"), _client, false));
    }

    [Fact]
    public async Task UpdateHandsOffOnlyAVerifiedPackage()
    {
        var release = await Published("2.2.0");
        var package = await _client.DownloadAsync(release, Built.Folder());
        var tampered = Path.Combine(Built.Folder(), "SeldaVio.exe");
        // Flips the lowest bit of the byte at offset 1000, so the copy keeps its size but no
        // longer matches the published hash.
        File.WriteAllBytes(tampered, File.ReadAllBytes(package).Select((b, i) => i == 1000 ? (byte)(b ^ 1) : b).ToArray());
        Assert.Throws<InvalidDataException>(() => MaintenanceLauncher.StartUpdate(tampered, release, _root, false));
        string[] Handoff(string hash) => ["/silent", "--apply-update", "/obsroot:" + _root, "--expected-build:" + release.BuildId, "--expected-sha256:" + hash];
        Assert.Equal(1, Built.RunExe(package, Handoff(new string('0', 64))));
        // The tampered copy fails even with the published hash, so the running program checks its
        // own file before it installs anything.
        Assert.Equal(1, Built.RunExe(tampered, Handoff(release.Installer.Sha256)));

        // The arguments StartUpdate passes: the new program opens its window and installs on Shown.
        using (var update = Built.Start(package, Handoff(release.Installer.Sha256).Skip(1).ToArray()))
        {
            var log = Path.Combine(new MaintenancePaths().DataDirectory, "maintenance.log");
            var installed = SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("Installed 2.2.0 (2.2.0-source) in " + _root), 60_000);
            update.Kill();
            Assert.True(installed);
        }
        // Uninstalling with the new package removes the machine data folder that this test wrote
        // to.
        Assert.Equal(0, Built.RunExe(package, "/uninstall", "/silent", "/obsroot:" + _root));
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(new MaintenancePaths().DataDirectory), 60_000));
    }

    [Fact]
    public async Task OfflineTheCheckFailsAndTheEmbeddedReleaseInstalls()
    {
        _server.Kill();
        _server.WaitForExit();
        // ThrowsAnyAsync also accepts subclasses of HttpRequestException; the install that follows
        // needs no network because it uses the embedded 2.1.0 payload.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => _client.FetchAsync());
        _engine.Install(_root);
        Assert.Equal("2.1.0", _engine.Installed(_root)!.Version);
    }

    [Fact]
    public async Task DownloadsAreCheckedAgainstTheirRelease()
    {
        var release = await Published("2.0.0");
        var cache = Built.Folder();
        release.Installer.Sha256 = new string('a', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => _client.DownloadAsync(release, cache));
        release.Installer.SizeBytes--;
        await Assert.ThrowsAsync<InvalidDataException>(() => _client.DownloadAsync(release, cache));
        // GetFiles would throw if the 2.0.0 folder were missing, so this shows the folder was
        // created and that no rejected download was left in it.
        Assert.Empty(Directory.GetFiles(Path.Combine(cache, "2.0.0")));
        // Fetching again gives a release with correct installer values, so only the changelog hash
        // is wrong.
        release = await Published("2.0.0");
        release.Changelog.Sha256 = new string('a', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => _client.ChangelogAsync(release));
    }
}

public class UpdateRuleTests
{
    [Fact]
    public void OnlyTheUpdateSiteIsAccepted()
    {
        // TableUrl passes; each other URL differs from it in one part: scheme, host, port, path,
        // query, an encoded slash or user info.
        UpdateClient.ValidateUrl(UpdateClient.TableUrl);
        foreach (var url in new[] { "http://quavotia.com/obs-plugin/table.json", "https://example.com/obs-plugin/table.json",
            "https://quavotia.com:8443/obs-plugin/table.json", "https://quavotia.com/other/table.json",
            "https://quavotia.com/obs-plugin/table.json?x=1", "https://quavotia.com/obs-plugin/downloads%2Ftable.json",
            "https://user@quavotia.com/obs-plugin/table.json" })
            Assert.Throws<InvalidDataException>(() => UpdateClient.ValidateUrl(url));
    }

    [Fact]
    public void ReleaseMetadataMustMatchItsDownloads()
    {
        var release = new ReleaseInfo { Version = "2.0.0", BuildId = "b", TestedObsVersions = ["31.0.0"] };
        release.Validate();
        // Without downloads, a version, build ID and tested OBS list are enough; with downloads,
        // the check also needs the installer, the changelog and the manifest URL.
        Assert.Throws<InvalidDataException>(() => release.Validate(downloads: true));
        var site = "https://quavotia.com/obs-plugin/downloads/2.0.1/";
        release.Installer = new ReleaseAsset { Url = site + "SeldaVio.exe", SizeBytes = 1, Sha256 = new string('a', 64) };
        release.Changelog = new ReleaseAsset { Url = site + "CHANGELOG.md", SizeBytes = 1, Sha256 = new string('a', 64) };
        release.ReleaseManifestUrl = site + "release.json";
        // The URLs sit under 2.0.1 while Version is 2.0.0, so validation fails until the version
        // matches.
        Assert.Throws<InvalidDataException>(() => release.Validate(downloads: true));
        release.Version = "2.0.1";
        release.Validate(downloads: true);
        release.TestedObsVersions = [];
        Assert.Throws<InvalidDataException>(() => release.Validate());
    }

    [Fact]
    public void VersionsAreOrderedAndChosen()
    {
        var bundled = new ReleaseInfo { Version = "2.1.0", BuildId = "ours" };
        var merged = ReleaseChoice.Merge(bundled, [new ReleaseInfo { Version = "2.10.0" }, new ReleaseInfo { Version = "2.1.0", BuildId = "ours" }, new ReleaseInfo { Version = "2.9.0" }]);
        // Versions sort numerically, so 2.10.0 comes before 2.9.0, and the published 2.1.0 with
        // the bundled build ID merges into one bundled entry.
        Assert.Equal(["2.10.0", "2.9.0", "2.1.0"], merged.Select(c => c.Release.Version));
        Assert.True(merged[2].Bundled);
        // The same version with a different build ID is refused.
        Assert.Throws<InvalidDataException>(() => ReleaseChoice.Merge(bundled, [new ReleaseInfo { Version = "2.1.0", BuildId = "other" }]));
        Assert.True(UpdateSelection.CanUpdate("2.2.0", "2.1.0", "2.2.0"));
        Assert.True(UpdateSelection.CanUpdate("2.1.0", "2.1.0", "2.0.0"));
        Assert.False(UpdateSelection.CanUpdate("2.1.0", "2.1.0", "2.1.0"));
        Assert.False(UpdateSelection.CanUpdate("2.0.0", "2.1.0", "0.0.0"));
    }
}
