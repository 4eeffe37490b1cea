/*
 * Installs, updates, repairs, disables, restores and removes a plugin in a host application's
 * folder, moving only hash-checked files and recording which of them it owns. Every install route
 * ends in InstallPayload. A payload is first exported into a fresh work folder, from embedded
 * resources, an injected exporter or a downloaded package run as a process; ReadPayload then
 * checks its manifest and hashes, existing files are checked for ownership, and the changes are
 * applied through one DeploymentTransaction. Shared state is the state file, the snapshots folder
 * and, outside isolated mode, the machine-wide uninstall registry key. Each operation that changes
 * the host folder takes the InstallationLock, checks that the host is closed and recovers an
 * interrupted transaction before it reads any manifest.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace QuavoTia.Setup;

sealed class SetupEngine
{
    readonly MaintenancePaths _paths;
    readonly Assembly _assembly = typeof(SetupEngine).Assembly;
    /// <summary>
    /// Path of the running executable. ManagerCandidate offers it as the manager copy and compares
    /// its hash with the installed manager's.
    /// </summary>
    readonly string _exe;
    /// <summary>
    /// When set, ExportPayload hands it the newly created empty folder and returns at once. Release
    /// validation and payload.json are skipped, so whatever the delegate writes is all that
    /// ReadPayload will see.
    /// </summary>
    readonly Action<string>? _exportOverride;
    /// <summary>
    /// When set, InstallReleaseAsync calls this instead of launching the downloaded package. It
    /// also lifts the rule that a release newer than this application must be applied by its own
    /// maintenance application.
    /// </summary>
    readonly Func<string, string, CancellationToken, Task>? _externalExporter;
    /// <summary>
    /// In isolated mode ManagerCandidate returns null unless this is true, so no manager executable
    /// is copied.
    /// </summary>
    readonly bool _manageIsolatedApplication;
    /// <summary>
    /// Set after the first damaged-state log line. State re-reads the file on every access, so
    /// without this flag every access would log again.
    /// </summary>
    bool _stateWarningLogged;
    public ReleaseInfo EmbeddedRelease { get; }
    /// <summary>
    /// Falls back to "0.2.0" when the assembly carries no version. The result is compared with
    /// release versions and with the installed manager's file version.
    /// </summary>
    public string ApplicationVersion =>
        Versions.NormalizeLegacy(_assembly.GetName().Version?.ToString() ?? "0.2.0");
    /// <summary>
    /// Reads "0.0.0" both when the manager executable is absent and when it has no file version.
    /// </summary>
    public string RegisteredMaintenanceVersion => !File.Exists(_paths.ManagerExe)
        ? "0.0.0"
        : Versions.NormalizeLegacy(FileVersionInfo.GetVersionInfo(_paths.ManagerExe).FileVersion ?? "0.0.0");
    public string Changelog { get; }
    /// <summary>
    /// Passed only to the transaction in InstallPayload. Disable and Uninstall pass null.
    /// </summary>
    public Action<int>? AfterFileChangeForTest { get; set; }
    public MaintenancePaths Paths => _paths;
    public SetupEngine(MaintenancePaths? paths = null, ReleaseInfo? release = null,
        Action<string>? exportOverride = null, string? executable = null,
        Func<string, string, CancellationToken, Task>? externalExporter = null,
        bool manageIsolatedApplication = false)
    {
        _paths = paths ?? new MaintenancePaths();
        // An explicit executable wins, then the process path. With neither, the constructor throws
        // rather than building an engine that has nothing to copy as manager.
        _exe = executable ?? Environment.ProcessPath ?? throw new IOException("Cannot locate setup executable.");
        _exportOverride = exportOverride;
        _externalExporter = externalExporter;
        _manageIsolatedApplication = manageIsolatedApplication;
        using var releaseStream = _assembly.GetManifestResourceStream("payload.release.json");
        // An injected release takes priority. Without the resource, a development release is built
        // from ApplicationVersion with BuildId "development". A resource that deserializes to null
        // throws.
        EmbeddedRelease = release ?? (releaseStream is null ? new ReleaseInfo
        {
            Version = ApplicationVersion,
            BuildId = "development"
        } : JsonSerializer.Deserialize<ReleaseInfo>(releaseStream, JsonFiles.Options) ??
            throw new InvalidDataException("Missing release metadata."));
        using var changelog = _assembly.GetManifestResourceStream("payload.CHANGELOG.md");
        // A missing changelog resource leaves an empty string, not null.
        Changelog = changelog is null ? "" : new StreamReader(changelog, System.Text.Encoding.UTF8).ReadToEnd();
    }
    /// <summary>
    /// Nothing is cached: each get reads and validates the file again, so two reads in one method
    /// may differ if the file changes between them.
    /// </summary>
    public MaintenanceState State
    {
        get
        {
            // A missing file is normal and yields a default state without the registry fallback
            // used for damaged files.
            if (!File.Exists(_paths.StateFile)) return new MaintenanceState();
            try
            {
                // The 64 KiB limit is checked before parsing; an oversized file goes through the
                // same catch as a damaged one.
                if (new FileInfo(_paths.StateFile).Length > 64 * 1024)
                    throw new InvalidDataException("Maintenance state is too large.");
                var state = JsonFiles.Read<MaintenanceState>(_paths.StateFile);
                // Null ObsRoot is rejected. Empty is accepted and means no folder. Anything else
                // must be fully qualified, so a relative "obs" counts as damage.
                if (state.ObsRoot is null || state.ObsRoot.Length > 0 &&
                    !Path.IsPathFullyQualified(state.ObsRoot))
                    throw new InvalidDataException("Invalid saved OBS folder.");
                return state;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                JsonException or InvalidDataException or ArgumentException)
            {
                // Logging failures are swallowed so that reading state never throws because the
                // log cannot be written.
                if (!_stateWarningLogged)
                {
                    _stateWarningLogged = true;
                    try { _paths.Log("Ignored damaged maintenance state: " + ex.Message); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                // Outside isolated mode, a damaged file falls back to the ObsRoot that Register
                // wrote to the machine uninstall key. The returned state carries only that folder,
                // so other fields keep their defaults.
                if (!_paths.Isolated)
                {
                    using var old = Registry.LocalMachine.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavoTiaOBS");
                    if (old?.GetValue("ObsRoot") is string installedRoot &&
                        Path.IsPathFullyQualified(installedRoot))
                        return new MaintenanceState { ObsRoot = installedRoot };
                }
                return new MaintenanceState();
            }
        }
    }
    /// <summary>
    /// Tries three sources in order: saved state, the per-user uninstall key's InstallLocation
    /// walked up three levels, then Program Files\obs-studio. Only the registry candidate is
    /// checked with IsObsRoot; the last fallback is returned unchecked.
    /// </summary>
    public string GetDefaultObsRoot()
    {
        if (!string.IsNullOrWhiteSpace(State.ObsRoot)) return State.ObsRoot;
        if (!_paths.Isolated) using (var install = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavoTiaOBS"))
        {
            if (install?.GetValue("InstallLocation") is string dir)
            {
                // Example: InstallLocation C:\Host\data\obs-plugins\quavotia-obs walks up three
                // levels to C:\Host.
                var probe = Path.GetFullPath(Path.Combine(dir, "..", "..", ".."));
                if (IsObsRoot(probe)) return probe;
            }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "obs-studio");
    }
    /// <summary>
    /// A folder counts as a host root only if it exists and holds obs64.exe under bin\64bit.
    /// </summary>
    public static bool IsObsRoot(string root)
    {
        return Directory.Exists(root) && File.Exists(Path.Combine(root, @"bin\64bit\obs64.exe"));
    }
    /// <summary>
    /// A missing file version is normalized from an empty string.
    /// </summary>
    public static string ObsVersion(string root)
    {
        return Versions.NormalizeObs(FileVersionInfo.GetVersionInfo(Path.Combine(root,
            @"bin\64bit\obs64.exe")).FileVersion ?? "");
    }
    /// <summary>
    /// Both the tested list and the installed version pass through NormalizeObs before the exact
    /// Contains comparison. A folder that is not a host root is never tested.
    /// </summary>
    public bool Tested(string root, IEnumerable<string> tested)
    {
        return IsObsRoot(root) && tested.Select(Versions.NormalizeObs).Contains(ObsVersion(root));
    }
    /// <summary>
    /// The root check runs even when allowUntested is true; the flag skips only the version
    /// comparison.
    /// </summary>
    void CheckObs(string root, IEnumerable<string> tested, bool allowUntested)
    {
        if (!IsObsRoot(root))
            throw new IOException("Choose the OBS folder containing bin\\64bit\\obs64.exe.");
        if (!allowUntested && !Tested(root, tested))
            throw new IOException("This OBS version has not been tested with this release. " +
                "Confirm the warning in the UI or pass --allow-untested-obs explicitly.");
    }
    /// <summary>
    /// Resolves the installed manifest in order: the manifest in the folder; if that is damaged,
    /// the newest snapshot for the saved folder, or else an exception; if it is absent, the same
    /// snapshot fallback; finally a lone plugin DLL is taken as a legacy install.
    /// </summary>
    public InstallManifest? Installed(string root)
    {
        InstallManifest? manifest;
        try { manifest = InstallManifest.Load(root); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            // A damaged manifest is recoverable only when saved state names this same folder and a
            // valid snapshot exists for it.
            manifest = SnapshotMetadataFor(root)
                ?? throw new InvalidDataException("Installation metadata is damaged and no local recovery snapshot is available.", ex);
        }
        manifest ??= SnapshotMetadataFor(root);
        if (manifest is not null)
        {
            // A blank BuildId gets a synthetic value: "legacy-" plus the first 12 characters of
            // the current DLL hash, or "legacy-unknown" when the DLL is gone. Repair and
            // PruneSnapshots then compare it like any other build.
            if (string.IsNullOrWhiteSpace(manifest.BuildId))
            {
                var existing = PluginFiles.Target(root, PluginFiles.Binary);
                manifest.BuildId = File.Exists(existing)
                    ? "legacy-" + JsonFiles.Hash(existing)[..12]
                    : "legacy-unknown";
            }
            return manifest;
        }
        // With no manifest or snapshot, a DLL alone is reported as version 0.1.0 with one entry
        // holding its current hash. Owned is not set here, and PruneSnapshots never deletes 0.1.0
        // snapshots.
        var plugin = PluginFiles.Target(root, PluginFiles.Binary);
        return File.Exists(plugin) ? new InstallManifest
        {
            Version = "0.1.0",
            BuildId = "legacy-" + JsonFiles.Hash(plugin)[..12],
            Files = [new FileEntry { RelativePath = PluginFiles.Binary, Sha256 = JsonFiles.Hash(plugin) }]
        } : null;
    }
    /// <summary>
    /// Fails for any running obs64 process whose image is this folder's executable or whose path
    /// cannot be read; processes from other folders are ignored. It then checks that the plugin DLL
    /// can be opened exclusively.
    /// </summary>
    public static void EnsureObsClosed(string root)
    {
        foreach (var process in Process.GetProcessesByName("obs64"))
        {
            using (process)
            {
                string? path;
                // Reading MainModule can throw, for example when access to the process is denied.
                // Any such failure is treated as a running host rather than ignored.
                try { path = process.MainModule?.FileName; }
                catch { throw new IOException("OBS is running and its folder cannot be verified. Close OBS completely and retry."); }
                var installed = Path.Combine(Path.GetFullPath(root), @"bin\64bit\obs64.exe");
                if (path is null || PluginFiles.Same(path, installed))
                    throw new IOException("OBS is running. Close OBS completely, then retry.");
            }
        }
        var dll = PluginFiles.Target(root, PluginFiles.Binary);
        if (!File.Exists(dll)) return;
        // Opening with FileShare.None and ReadWrite, then closing immediately, shows that no other
        // handle holds the DLL and that it is writable. Nothing is written.
        try { using var _ = new FileStream(dll, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new IOException("The plugin DLL is locked or not writable. Close OBS and retry.", ex); }
    }
    /// <summary>
    /// A missing folder returns silently. Otherwise recovery runs under the lock and only after the
    /// host is confirmed closed.
    /// </summary>
    public void Recover(string root)
    {
        if (!Directory.Exists(root)) return;
        using var _ = new InstallationLock(_paths, root);
        EnsureObsClosed(root); DeploymentTransaction.Recover(root, _paths.ManagerDirectory);
    }
    public void ExportPayload(string directory)
    {
        directory = Path.GetFullPath(directory);
        // The folder must be empty or absent. Export also opens each target with CreateNew, so a
        // leftover file would fail there as well.
        if (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any())
            throw new IOException("Payload export requires an empty folder.");
        Directory.CreateDirectory(directory);
        // The override returns before Validate and before payload.json is written.
        if (_exportOverride is not null) { _exportOverride(directory); return; }
        // Validated without the secure-URL requirement that CachedRelease applies to downloaded
        // releases.
        EmbeddedRelease.Validate(false);
        var manifest = new InstallManifest { Version = EmbeddedRelease.Version,
            BuildId = EmbeddedRelease.BuildId,
            TestedObsVersions = EmbeddedRelease.TestedObsVersions.ToList(), InstalledUtc = DateTimeOffset.UtcNow };
        // Copies one resource to its target and flushes to disk with Flush(true) before hashing.
        // The hash comes from the written file, so payload.json describes exactly what is on disk.
        void Export(string resource, string relative)
        {
            using var stream = _assembly.GetManifestResourceStream(resource) ??
                throw new IOException("Missing setup payload: " + resource);
            var target = PluginFiles.Target(directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
            {
                stream.CopyTo(file);
                file.Flush(true);
            }
            manifest.Files.Add(new FileEntry { RelativePath = relative, Sha256 = JsonFiles.Hash(target) });
        }
        Export("payload.plugin.quavotia-obs.dll", PluginFiles.Binary);
        Export("payload.runtime.Qt6Multimedia.dll", PluginFiles.Multimedia);
        // Icons, effects and runtime plugins are exported once for each entry in DataDirectories.
        // Resource names become file names by dropping the prefix; for example,
        // "payload.icons.mic.svg" becomes icons\mic.svg.
        foreach (var dataDirectory in PluginFiles.DataDirectories)
        {
            foreach (var resource in _assembly.GetManifestResourceNames().Where(name =>
                name.StartsWith("payload.icons.", StringComparison.Ordinal)))
                Export(resource, Path.Combine(dataDirectory, "icons",
                    resource["payload.icons.".Length..]));
            foreach (var resource in _assembly.GetManifestResourceNames().Where(name =>
                name.StartsWith("payload.effects.", StringComparison.Ordinal)))
                Export(resource, Path.Combine(dataDirectory, "effects",
                    resource["payload.effects.".Length..]));
            Export("payload.runtime.windowsmediaplugin.dll", Path.Combine(dataDirectory, "qtplugins", "multimedia", "windowsmediaplugin.dll"));
            Export("payload.runtime.qschannelbackend.dll", Path.Combine(dataDirectory,
                "qtplugins", "tls", "qschannelbackend.dll"));
            Export("payload.runtime.qcertonlybackend.dll", Path.Combine(dataDirectory,
                "qtplugins", "tls", "qcertonlybackend.dll"));
        }
        // payload.json is written last, after every file has been hashed.
        JsonFiles.Write(Path.Combine(directory, "payload.json"), manifest);
    }
    public void Install(string root, bool allowUntested = false, bool repair = false)
    {
        // The host folder and version are checked before any export work. The work folder is
        // removed whether or not the install succeeds.
        CheckObs(root, EmbeddedRelease.TestedObsVersions, allowUntested);
        var work = WorkDirectory();
        try { ExportPayload(work); InstallPayload(root, work, allowUntested, repair); }
        finally { DeleteWork(work); }
    }
    public async Task InstallReleaseAsync(string root, ReleaseInfo release, UpdateClient client,
        bool allowUntested, CancellationToken token = default, bool repair = false)
    {
        CheckObs(root, release.TestedObsVersions, allowUntested);
        // Only maintenance protocol 1 is accepted. Other values stop before anything is
        // downloaded.
        if (release.MaintenanceProtocol != 1)
            throw new IOException("Download the current maintenance application from downloads.example to install this release.");
        // Checked before the download starts; InstallPayload checks again under the lock.
        EnsureObsClosed(root);
        // Without an injected exporter, a release newer than this application is refused. With
        // one, any version may proceed.
        if (_externalExporter is null && Versions.Parse(release.Version) > Versions.Parse(ApplicationVersion))
            throw new IOException("This release must be applied by its newer maintenance application.");
        var package = await client.DownloadAsync(release, _paths.Packages, token);
        var directory = WorkDirectory();
        try
        {
            if (_externalExporter is not null)
                await _externalExporter(package, directory, token);
            else
            {
                // The downloaded package is started directly, not through the shell. ArgumentList
                // passes "/silent" and "--export-payload:<dir>" as separate, individually quoted
                // arguments.
                var info = new ProcessStartInfo(package) { UseShellExecute = false, CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden };
                info.ArgumentList.Add("/silent");
                info.ArgumentList.Add("--export-payload:" + directory);
                using var exporter = Process.Start(info) ?? throw new IOException("Cannot open the downloaded package.");
                // Caller cancellation or two minutes, whichever comes first, ends the wait. On
                // either, or on any other failure, the whole process tree is killed and the
                // exception is rethrown.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromMinutes(2));
                try { await exporter.WaitForExitAsync(timeout.Token); }
                catch { try { exporter.Kill(true); } catch { } throw; }
                if (exporter.ExitCode != 0) throw new IOException("The release installer could not export its payload.");
            }
            // The exported manifest must name the selected release. SequenceEqual is
            // order-sensitive, so tested versions listed in a different order than the release's
            // also fail.
            var manifest = JsonFiles.Read<InstallManifest>(Path.Combine(directory, "payload.json"));
            if (manifest.Version != release.Version || manifest.BuildId != release.BuildId ||
                !manifest.TestedObsVersions.SequenceEqual(release.TestedObsVersions))
                throw new InvalidDataException("Exported payload does not match the selected release.");
            // The token only keeps the task from starting. Once InstallPayload runs, it finishes
            // or fails on its own.
            await Task.Run(() => InstallPayload(root, directory, allowUntested, repair), token);
        }
        finally { DeleteWork(directory); }
    }
    /// <summary>
    /// Applies a validated payload folder to the host. Order: validate payload, lock, confirm
    /// closed, recover, enforce one managed folder, check ownership, snapshot the previous install,
    /// run the transaction, then write state, snapshot, prune and register.
    /// </summary>
    internal void InstallPayload(string root, string payload, bool allowUntested, bool repair = false)
    {
        root = Path.GetFullPath(root);
        // Validation and the tested-version check run before the lock, using the payload's own
        // tested list.
        var next = ReadPayload(payload); CheckObs(root, next.TestedObsVersions, allowUntested);
        using var _ = new InstallationLock(_paths, root);
        // Recovery runs before State and Installed are read, so they see the folder after any
        // interrupted transaction has been recovered.
        EnsureObsClosed(root); DeploymentTransaction.Recover(root, _paths.ManagerDirectory);
        var state = State;
        // Only one host folder is managed at a time. Another folder blocks the install only while
        // it still exists and still has an installation; otherwise the saved state is later
        // overwritten.
        if (!string.IsNullOrEmpty(state.ObsRoot) && !PluginFiles.Same(state.ObsRoot, root) &&
            Directory.Exists(state.ObsRoot) && Installed(state.ObsRoot) is not null)
            throw new IOException("QuavoTia currently manages another OBS folder. Uninstall it there before selecting a different installation.");
        var previous = Installed(root);
        // Ownership check. A missing target is fine. A target already matching the new hash keeps
        // Owned only if the previous manifest owned it with that same hash, so an identical file
        // placed by someone else stays unowned. A differing target may be replaced if it was
        // previously owned and unmodified. In repair mode, a modified file that was previously
        // owned may also be replaced, except Qt6Multimedia.dll. Anything else throws.
        foreach (var entry in next.Files)
        {
            var target = PluginFiles.Target(root, entry.RelativePath);
            var old = previous?.Files.FirstOrDefault(e =>
                e.RelativePath.Equals(entry.RelativePath, StringComparison.OrdinalIgnoreCase));
            if (File.Exists(target))
            {
                var hash = JsonFiles.Hash(target);
                var owned = old is not null && old.Owned &&
                    hash.Equals(old.Sha256, StringComparison.OrdinalIgnoreCase);
                if (hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) entry.Owned = owned;
                else if (!owned && (!repair || old is null || !old.Owned ||
                    entry.RelativePath.Equals(PluginFiles.Multimedia, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("A different or modified file is not owned by this installation and will not be overwritten: " + entry.RelativePath);
            }
        }
        // The previous install is snapshotted before anything changes. SaveSnapshot stores only
        // its owned, unmodified files and skips duplicates.
        if (previous is not null) SaveSnapshot(root, previous);
        // Computed before the transaction, so a locked manager executable throws before any file
        // is touched.
        var managerCandidate = ManagerCandidate();
        next.InstalledUtc = DateTimeOffset.UtcNow;
        // The new manifest is staged inside the payload folder and goes into the host through the
        // same transaction as the files.
        var stagedManifest = Path.Combine(payload, "installed.json");
        JsonFiles.Write(stagedManifest, next);
        using (var transaction = new DeploymentTransaction(root, AfterFileChangeForTest, _paths.ManagerDirectory))
        {
            if (managerCandidate is not null) transaction.ReplaceManager(managerCandidate);
            foreach (var entry in next.Files)
            {
                var target = PluginFiles.Target(root, entry.RelativePath);
                // Files whose current hash already matches are not replaced.
                if (!File.Exists(target) || !JsonFiles.Hash(target).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    transaction.Replace(entry.RelativePath, PluginFiles.Target(payload, entry.RelativePath));
            }
            // Owned files from the previous install that the new payload no longer lists are
            // removed. DeleteIfOwned keeps and logs any that were modified.
            if (previous is not null) foreach (var old in previous.Files.Where(e => e.Owned &&
                !next.Files.Any(n => n.RelativePath.Equals(e.RelativePath, StringComparison.OrdinalIgnoreCase))))
                DeleteIfOwned(transaction, root, old);
            transaction.Replace(PluginFiles.Manifest, stagedManifest);
            transaction.Commit();
        }
        // Runs only after Commit. Disabled is not set, so this state replaces one written by
        // Disable.
        JsonFiles.Write(_paths.StateFile, new MaintenanceState { ObsRoot = root });
        // Snapshots the new install; entries marked unowned by the ownership check are left out.
        SaveSnapshot(root, next);
        PruneSnapshots(root);
        Register(root, next.Version); _paths.Log($"Installed {next.Version} ({next.BuildId}) in {root}");
    }
    /// <summary>
    /// Checks the exported manifest: at most 1 MiB, schema 1, a release version, 1 to 2048 entries,
    /// a build id, valid tested versions, each entry with a path and hash, and no case-insensitive
    /// duplicates. For example, "A.dll" and "a.DLL" give one distinct path for two entries and
    /// fail.
    /// </summary>
    static InstallManifest ReadPayload(string directory)
    {
        var manifestPath = Path.Combine(directory, "payload.json");
        if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1024 * 1024)
            throw new InvalidDataException("Invalid exported payload manifest.");
        var m = JsonFiles.Read<InstallManifest>(manifestPath);
        if (m.SchemaVersion != 1 || !Versions.IsRelease(m.Version) || m.Files?.Count is not (> 0 and <= 2048) ||
            string.IsNullOrWhiteSpace(m.BuildId) || m.TestedObsVersions is null ||
            m.TestedObsVersions.Any(v => !Versions.IsObs(v)) ||
            m.Files.Any(f => f is null || string.IsNullOrEmpty(f.RelativePath) || string.IsNullOrEmpty(f.Sha256)) ||
            m.Files.Select(f => f.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != m.Files.Count)
            throw new InvalidDataException("Invalid plugin payload.");
        if (!m.Files.Any(e => e.RelativePath.Equals(PluginFiles.Binary, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Plugin binary missing from payload.");
        foreach (var entry in m.Files)
        {
            // The ownership manifest path is reserved for the staged installed.json that
            // InstallPayload writes.
            if (entry.RelativePath.Equals(PluginFiles.Manifest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Payload must not replace its ownership manifest.");
            var file = PluginFiles.Target(directory, entry.RelativePath);
            if (!File.Exists(file) || !JsonFiles.Hash(file).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Payload checksum failed: " + entry.RelativePath);
            // Marks every payload file as owned. InstallPayload later resets this for files that
            // were already present.
            entry.Owned = true;
        }
        return m;
    }
    /// <summary>
    /// A missing file needs no change. A file whose hash matches the entry is removed through the
    /// transaction. A file with any other hash is left in place and logged.
    /// </summary>
    void DeleteIfOwned(DeploymentTransaction transaction, string root, FileEntry entry)
    {
        var path = PluginFiles.Target(root, entry.RelativePath);
        if (!File.Exists(path)) return;
        if (JsonFiles.Hash(path).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            transaction.Replace(entry.RelativePath, null);
        else _paths.Log("Retained modified file: " + path);
    }
    string WorkDirectory()
    {
        // Each call gets its own folder under DataDirectory\work, named by a GUID as 32 hex
        // digits.
        var path = Path.Combine(_paths.DataDirectory, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path); return path;
    }
    void DeleteWork(string path)
    {
        // Deletes only folders strictly inside DataDirectory\work. The work folder itself and
        // paths elsewhere are ignored.
        if (Directory.Exists(path) && Path.GetFullPath(path).StartsWith(
            Path.Combine(_paths.DataDirectory, "work") + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) Directory.Delete(path, true);
    }
    /// <summary>
    /// Scans every snapshot folder and skips and logs damaged ones. Only snapshots for this root
    /// are returned, newest first by CreatedAt.
    /// </summary>
    public List<SnapshotInfo> Snapshots(string root)
    {
        if (!Directory.Exists(_paths.Snapshots)) return [];
        var list = new List<SnapshotInfo>();
        foreach (var directory in Directory.GetDirectories(_paths.Snapshots))
        {
            var metadata = Path.Combine(directory, "snapshot.json");
            // Folders without snapshot.json are ignored. SaveSnapshot writes that file last, so a
            // partial copy is never listed.
            if (!File.Exists(metadata)) continue;
            try
            {
                // Metadata is limited to 1 MiB, and reparse-point folders are rejected before the
                // file is parsed.
                if (new FileInfo(metadata).Length > 1024 * 1024 ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Invalid snapshot directory.");
                var snapshot = JsonFiles.Read<SnapshotInfo>(metadata);
                // The id must be 32 hex digits equal to the folder name. The root must be
                // absolute, and the manifest must have schema 1, 1 to 2048 entries, a release
                // version and valid tested versions. Each hash must be exactly 64 hex characters.
                if (!Guid.TryParseExact(snapshot.Id, "N", out _) ||
                    Path.GetFileName(directory) != snapshot.Id || string.IsNullOrWhiteSpace(snapshot.ObsRoot) ||
                    !Path.IsPathFullyQualified(snapshot.ObsRoot) || snapshot.Manifest is null ||
                    snapshot.Manifest.SchemaVersion != 1 || snapshot.Manifest.Files?.Count is not (> 0 and <= 2048) ||
                    !Versions.IsRelease(snapshot.Manifest.Version) || snapshot.Manifest.TestedObsVersions is null ||
                    snapshot.Manifest.TestedObsVersions.Any(v => !Versions.IsObs(v)) ||
                    snapshot.Manifest.Files.Any(e => e is null || string.IsNullOrWhiteSpace(e.RelativePath) ||
                        e.Sha256?.Length != 64 || !e.Sha256.All(Uri.IsHexDigit)))
                    throw new InvalidDataException("Invalid snapshot metadata.");
                // Each path goes through PluginFiles.Relative. An exception of a caught kind skips
                // the snapshot, and duplicates are then counted on the Relative form.
                foreach (var file in snapshot.Manifest.Files) PluginFiles.Relative(file.RelativePath);
                if (snapshot.Manifest.Files.Select(e => PluginFiles.Relative(e.RelativePath))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() != snapshot.Manifest.Files.Count)
                    throw new InvalidDataException("Duplicate snapshot file paths.");
                if (PluginFiles.Same(snapshot.ObsRoot, root)) list.Add(snapshot);
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or ArgumentException)
            { _paths.Log("Skipped damaged snapshot: " + directory + ": " + ex.Message); }
        }
        // SnapshotMetadataFor and PruneSnapshots rely on this newest-first order.
        return list.OrderByDescending(s => s.CreatedAt).ToList();
    }
    void SaveSnapshot(string root, InstallManifest manifest)
    {
        var available = new List<FileEntry>();
        // Only owned files whose current hash still matches are kept, so modified files are never
        // archived.
        foreach (var file in manifest.Files.Where(e => e.Owned))
        {
            var archive = PluginFiles.Target(root, file.RelativePath);
            if (File.Exists(archive) && JsonFiles.Hash(archive).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                available.Add(file);
        }
        // Without the plugin DLL among those files, no snapshot is made.
        if (!available.Any(e => e.RelativePath.Equals(
            PluginFiles.Binary, StringComparison.OrdinalIgnoreCase))) return;
        // Fingerprint: sorted lines of lowercased "path:hash" joined by newlines and hashed. The
        // same set of files gives the same fingerprint regardless of order or letter case.
        var fingerprint = JsonFiles.TextHash(string.Join("\n", available
            .OrderBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(e => e.RelativePath.ToLowerInvariant() + ":" + e.Sha256.ToLowerInvariant())));
        // An existing snapshot for this root with the same fingerprint makes a new one redundant.
        if (Snapshots(root).Any(s => s.Fingerprint == fingerprint)) return;
        var snapshot = new SnapshotInfo { Id = Guid.NewGuid().ToString("N"), ObsRoot = root,
            CreatedAt = DateTimeOffset.UtcNow,
            Fingerprint = fingerprint,
            Manifest = new InstallManifest { Version = manifest.Version, BuildId = manifest.BuildId,
                TestedObsVersions = manifest.TestedObsVersions.ToList(), Files = available } };
        var destination = Path.Combine(_paths.Snapshots, snapshot.Id);
        try
        {
            foreach (var file in available)
                DeploymentTransaction.CopyDurably(PluginFiles.Target(root, file.RelativePath),
                    PluginFiles.Target(destination, file.RelativePath));
            var metadata = Path.Combine(destination, "snapshot.json");
            JsonFiles.Write(metadata, snapshot);
        }
        catch
        { if (Directory.Exists(destination)) Directory.Delete(destination, true); throw; }
    }
    /// <summary>
    /// Keeps the newest snapshot matching the installed version and build, plus the newest other
    /// snapshot. Others are deleted, except those for version 0.1.0. Example, newest first: S3
    /// (installed 1.2), S2 (1.1), S1 (1.0), S0 (0.1.0) keeps S3 and S2, deletes S1 and leaves S0.
    /// </summary>
    void PruneSnapshots(string root)
    {
        var installed = Installed(root);
        var snapshots = Snapshots(root);
        var current = snapshots.FirstOrDefault(s => s.Manifest.Version == installed?.Version &&
            s.Manifest.BuildId == installed.BuildId);
        var keep = new HashSet<string>(snapshots.Where(s => s.Id != current?.Id)
            .Take(1).Select(s => s.Id));
        if (current is not null) keep.Add(current.Id);
        foreach (var snapshot in snapshots.Where(s => !keep.Contains(s.Id) && s.Manifest.Version != "0.1.0"))
            if (Guid.TryParseExact(snapshot.Id, "N", out _)) Directory.Delete(Path.Combine(_paths.Snapshots, snapshot.Id), true);
    }
    /// <summary>
    /// Restores by copying the snapshot's files into a work folder and writing its manifest as
    /// payload.json. The normal InstallPayload path then re-checks hashes and ownership.
    /// </summary>
    public void Restore(string root, string snapshotId, bool allowUntested, bool repair = false)
    {
        if (!Guid.TryParseExact(snapshotId, "N", out _)) throw new InvalidDataException("Invalid snapshot ID.");
        var snapshot = Snapshots(root).FirstOrDefault(s => s.Id == snapshotId) ??
            throw new IOException("The selected snapshot is no longer available.");
        var work = WorkDirectory();
        var snapshotDirectory = Path.Combine(_paths.Snapshots, snapshotId);
        try
        {
            // Copying first means InstallPayload reads from the work folder, not from the snapshot
            // folder that its own pruning may delete.
            foreach (var entry in snapshot.Manifest.Files)
                DeploymentTransaction.CopyDurably(PluginFiles.Target(snapshotDirectory, entry.RelativePath), PluginFiles.Target(work, entry.RelativePath));
            JsonFiles.Write(Path.Combine(work, "payload.json"), snapshot.Manifest);
            InstallPayload(root, work, allowUntested, repair);
        }
        finally { DeleteWork(work); }
    }
    /// <summary>
    /// Tries, in order: the newest snapshot matching the installed version and build, restored in
    /// repair mode; then the embedded release if it is the same version and build; otherwise it
    /// throws.
    /// </summary>
    public void Repair(string root, bool allowUntested)
    {
        var installed = Installed(root) ?? throw new IOException("No installed QuavoTia plugin was found.");
        var snapshot = Snapshots(root).FirstOrDefault(s => s.Manifest.Version == installed.Version &&
            s.Manifest.BuildId == installed.BuildId);
        if (snapshot is not null) { Restore(root, snapshot.Id, allowUntested, repair: true); return; }
        if (installed.Version == EmbeddedRelease.Version && installed.BuildId == EmbeddedRelease.BuildId)
        { Install(root, allowUntested, repair: true); return; }
        throw new IOException("This version is not cached. Check for updates to download the same release for repair.");
    }
    /// <summary>
    /// Returns the cached release only when its version passes IsRelease, its metadata is at most
    /// 64 KiB, it validates with a secure URL, version and build match the install, and the
    /// package's size and hash equal the installer record. Any mismatch returns null.
    /// </summary>
    public ReleaseInfo? CachedRelease(InstallManifest installed)
    {
        if (!Versions.IsRelease(installed.Version)) return null;
        var cache = Path.Combine(_paths.Packages, installed.Version);
        var metadata = Path.Combine(cache, "release.json");
        if (!File.Exists(metadata)) return null;
        try
        {
            if (new FileInfo(metadata).Length > 64 * 1024) return null;
            var release = JsonFiles.Read<ReleaseInfo>(metadata);
            release.Validate(downloads: true);
            if (release.Version != installed.Version || release.BuildId != installed.BuildId)
                return null;
            var package = Path.Combine(cache, "SeldaVio.exe");
            var valid = File.Exists(package) && new FileInfo(package).Length == release.Installer.SizeBytes &&
                JsonFiles.Hash(package).Equals(release.Installer.Sha256, StringComparison.OrdinalIgnoreCase);
            return valid ? release : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
        { _paths.Log("Skipped damaged cached release: " + ex.Message); return null; }
    }
    /// <summary>
    /// Removes only the plugin DLL; the other files and the manifest stay. A snapshot is saved
    /// first so that Restore can bring the DLL back.
    /// </summary>
    public void Disable(string root)
    {
        using var _ = new InstallationLock(_paths, root); EnsureObsClosed(root);
        DeploymentTransaction.Recover(root, _paths.ManagerDirectory);
        var installed = Installed(root) ?? throw new IOException("No QuavoTia plugin was found.");
        SaveSnapshot(root, installed);
        // The DLL must be listed as owned in the manifest, or nothing is disabled.
        var binary = installed.Files.FirstOrDefault(e => e.RelativePath.Equals(
            PluginFiles.Binary, StringComparison.OrdinalIgnoreCase) && e.Owned)
            ?? throw new IOException("Plugin ownership cannot be verified.");
        var target = PluginFiles.Target(root, PluginFiles.Binary);
        // A present DLL must still match the owned hash. A missing DLL does not throw here.
        if (File.Exists(target) && !JsonFiles.Hash(target).Equals(binary.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The plugin binary has been modified and will not be removed.");
        using var transaction = new DeploymentTransaction(root, null, null);
        transaction.Replace(PluginFiles.Binary, null);
        transaction.Commit();
        // The saved root is full-pathed and marked Disabled. The registry entry is left unchanged.
        JsonFiles.Write(_paths.StateFile, new MaintenanceState { ObsRoot = Path.GetFullPath(root), Disabled = true });
        _paths.Log("Disabled plugin in " + root);
    }
    /// <summary>
    /// Removes owned, unmodified files and the ownership manifest in one transaction under the
    /// lock. Registration and cleanup run after the lock is released.
    /// </summary>
    public void Uninstall(string root)
    {
        root = Path.GetFullPath(root);
        using (new InstallationLock(_paths, root))
        {
            EnsureObsClosed(root);
            DeploymentTransaction.Recover(root, _paths.ManagerDirectory);
            var manifest = Installed(root) ?? throw new IOException("No QuavoTia installation was found in this folder.");
            using (var transaction = new DeploymentTransaction(root, null, null))
            {
                foreach (var file in manifest.Files.Where(e => e.Owned))
                    DeleteIfOwned(transaction, root, file);
                if (File.Exists(PluginFiles.Target(root, PluginFiles.Manifest)))
                    transaction.Replace(PluginFiles.Manifest, null);
                transaction.Commit();
            }
        }
        // In isolated mode, only the state file is removed.
        if (_paths.Isolated)
        {
            if (File.Exists(_paths.StateFile)) File.Delete(_paths.StateFile);
            return;
        }
        using (var install = Registry.LocalMachine.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavoTiaOBS"))
        {
            // If the machine registration names a different folder, this call stops here and
            // leaves that registration, the state, the shortcut and the data in place. A missing
            // key or value falls through to removal.
            if (install?.GetValue("ObsRoot") is string installedRoot && !PluginFiles.Same(installedRoot, root)) return;
        }
        Registry.LocalMachine.DeleteSubKeyTree(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavoTiaOBS", false);
        RemoveLegacyRegistration(root);
        if (File.Exists(_paths.StateFile)) File.Delete(_paths.StateFile);
        if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
        // Starts the delayed removal of the manager and its data.
        ScheduleCleanup();
    }
    /// <summary>
    /// Returns the executable to install as manager, or null for no copy. Null is also returned in
    /// isolated mode without the flag, when this process already is the manager, when the installed
    /// manager is newer, or when it is byte-identical. For example, an installed 1.3.0 with this
    /// app at 1.2.0 gives null.
    /// </summary>
    string? ManagerCandidate()
    {
        if (_paths.Isolated && !_manageIsolatedApplication) return null;
        if (Path.GetFileName(_exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Use the published SeldaVio.exe for installation.");
        if (PluginFiles.Same(_exe, _paths.ManagerExe)) return null;
        if (File.Exists(_paths.ManagerExe))
        {
            var installed = Versions.NormalizeLegacy(FileVersionInfo.GetVersionInfo(_paths.ManagerExe).FileVersion ?? "0.0.0");
            if (Versions.Parse(installed) > Versions.Parse(ApplicationVersion) ||
                JsonFiles.Hash(_exe) == JsonFiles.Hash(_paths.ManagerExe)) return null;
            // An exclusive open of the existing manager shows no other copy is running before it
            // is replaced.
            try { using var _ = new FileStream(_paths.ManagerExe, FileMode.Open,
                FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) { throw new IOException("Close other QuavoTia maintenance windows and retry.", ex); }
        }
        return _exe;
    }
    /// <summary>
    /// Lives in the all-users Start menu programs folder.
    /// </summary>
    string ShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        "QuavoTia Maintenance.lnk");
    /// <summary>
    /// Skipped in isolated mode. Writes the machine uninstall entry, whose ObsRoot value State and
    /// Uninstall read back. Each command quotes the executable and the whole
    /// "/obsroot:&lt;root&gt;" argument so that paths with spaces stay one argument.
    /// </summary>
    void Register(string root, string version)
    {
        if (_paths.Isolated) return;
        using (var key = Registry.LocalMachine.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavoTiaOBS"))
        {
            key.SetValue("DisplayName", "QuavoTia OBS");
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "QuavoTia");
            key.SetValue("InstallLocation", _paths.ManagerDirectory);
            key.SetValue("ObsRoot", root);
            key.SetValue("UninstallString", $"\"{_paths.ManagerExe}\" /uninstall \"/obsroot:{root}\"");
            key.SetValue("QuietUninstallString", $"\"{_paths.ManagerExe}\" /uninstall /silent \"/obsroot:{root}\"");
            key.SetValue("DisplayIcon", _paths.ManagerExe);
            // NoModify and NoRepair are written as DWORD 1.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The shortcut is built through the late-bound WScript.Shell COM object. Both COM
            // objects are released explicitly after saving. A failure here throws after the
            // registry values are written.
            // Mono has no COM, so there the stand-in in stubs/ builds it.
            dynamic shell = Activator.CreateInstance((Type.GetType("Mono.Runtime") is null ? Type.GetTypeFromProgID("WScript.Shell") : typeof(WScriptShell))
                ?? throw new IOException("Cannot create the Start menu shortcut."))!; dynamic s = shell.CreateShortcut(ShortcutPath);
            s.TargetPath = _paths.ManagerExe; s.WorkingDirectory = _paths.ManagerDirectory; s.Save();
            if (Marshal.IsComObject(shell)) { Marshal.FinalReleaseComObject(s); Marshal.FinalReleaseComObject(shell); }
            RemoveLegacyRegistration(root);
        }
    }
    /// <summary>
    /// Deletes the per-user uninstall key only when its InstallLocation lies inside root. With root
    /// C:\Host, C:\Host\data\x matches; C:\HostOther\x does not, because a separator is appended
    /// before the prefix check.
    /// </summary>
    static void RemoveLegacyRegistration(string root)
    {
        using var legacy = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavoTiaOBS");
        if (legacy?.GetValue("InstallLocation") is string dir &&
            dir.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuavoTiaOBS", false);
    }
    /// <summary>
    /// Builds a hidden PowerShell script that waits for this process to exit. It then deletes the
    /// manager executable only if its hash still equals the value taken now, and removes the
    /// manager folder only if it is empty. It also deletes the data subfolders and files and
    /// removes the data folder if it is empty.
    /// </summary>
    void ScheduleCleanup()
    {
        // PowerShell single-quoted literal: embedded quotes are doubled, so C:\a'b becomes
        // 'C:\a''b'.
        static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
        // Refuses to schedule cleanup unless the manager folder is Program Files\QuavoTia OBS.
        if (!PluginFiles.Same(_paths.ManagerDirectory, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuavoTia OBS")))
            throw new IOException("Invalid maintenance cleanup directory.");
        var hash = File.Exists(_paths.ManagerExe) ? JsonFiles.Hash(_paths.ManagerExe) : "";
        // ErrorActionPreference Stop makes an error in the manager steps end the script. The data
        // removals below use SilentlyContinue, so a missing item does not stop it.
        var script = $"$ErrorActionPreference='Stop'; Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
            $"if ((Test-Path -LiteralPath {Quote(_paths.ManagerExe)}) -and ((Get-FileHash -LiteralPath {Quote(_paths.ManagerExe)}).Hash -eq '{hash}')) {{ Remove-Item -LiteralPath {Quote(_paths.ManagerExe)} -Force }}; " +
            $"if ((Test-Path -LiteralPath {Quote(_paths.ManagerDirectory)}) -and -not (Get-ChildItem -LiteralPath {Quote(_paths.ManagerDirectory)} -Force | Select-Object -First 1)) {{ Remove-Item -LiteralPath {Quote(_paths.ManagerDirectory)} -Force }}; ";
        foreach (var directory in new[] { "snapshots", "packages", "work", "locks" })
            script += "Remove-Item -LiteralPath " + Quote(Path.Combine(_paths.DataDirectory, directory)) +
                " -Recurse -Force -ErrorAction SilentlyContinue; ";
        foreach (var file in new[] { "state.json", "maintenance.log", "maintenance.log.previous" })
            script += "Remove-Item -LiteralPath " + Quote(Path.Combine(_paths.DataDirectory, file)) +
                " -Force -ErrorAction SilentlyContinue; ";
        script += $"if ((Test-Path -LiteralPath {Quote(_paths.DataDirectory)}) -and -not (Get-ChildItem -LiteralPath {Quote(_paths.DataDirectory)} -Force | Select-Object -First 1)) {{ Remove-Item -LiteralPath {Quote(_paths.DataDirectory)} -Force }}";
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe"))
        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        info.ArgumentList.Add("-NoProfile"); info.ArgumentList.Add("-NonInteractive");
        // EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces. This
        // avoids quoting the script on the command line.
        info.ArgumentList.Add("-EncodedCommand"); info.ArgumentList.Add(Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)));
        // The process handle is released at once; this process does not wait, since the script
        // waits for it.
        Process.Start(info)?.Dispose();
    }
    /// <summary>
    /// Only when saved state names this same root; returns the newest valid snapshot's manifest, or
    /// null.
    /// </summary>
    InstallManifest? SnapshotMetadataFor(string root)
    {
        var state = State;
        if (string.IsNullOrWhiteSpace(state.ObsRoot) || !PluginFiles.Same(state.ObsRoot, root))
            return null;
        return Snapshots(root).FirstOrDefault()?.Manifest;
    }
}
