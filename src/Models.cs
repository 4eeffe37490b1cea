/*
 * Defines where the manager keeps its files, the rules that keep plugin paths inside the OBS tree,
 * a reader for the installed manifest, a journaled file-replacement transaction with crash
 * recovery, and a lock for each installation. Every plugin path that the manifest loader and the
 * transaction use goes through PluginFiles.Relative and Target. DeploymentTransaction writes its
 * journal and a flushed backup before it changes each file, so Rollback, Dispose or a later
 * Recover can put the earlier files back. Commit marks the journal as committed before removing
 * it. InstallationLock gives one holder at a time an exclusive handle for each OBS root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace QuavoTia.Setup;

/// <summary>
/// Resolves the manager and data folders. With an isolated root, both folders sit under that one
/// root as "manager" and "data"; without one, they go under Program Files and the common
/// application data folder.
/// </summary>
internal sealed class MaintenancePaths
{
    public MaintenancePaths(string? isolatedRoot = null)
    {
        Isolated = isolatedRoot != null;
        ManagerDirectory = isolatedRoot == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuavoTia OBS")
            : Path.Combine(Path.GetFullPath(isolatedRoot), "manager");
        DataDirectory = isolatedRoot == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuavoTia OBS")
            : Path.Combine(Path.GetFullPath(isolatedRoot), "data");
    }

    public string ManagerDirectory { get; }
    public string DataDirectory { get; }
    public bool Isolated { get; }
    public string ManagerExe => Path.Combine(ManagerDirectory, "SeldaVio.exe");
    public string StateFile => Path.Combine(DataDirectory, "state.json");
    public string Snapshots => Path.Combine(DataDirectory, "snapshots");
    public string Packages => Path.Combine(DataDirectory, "packages");

    /// <summary>
    /// Creates the data folder if needed. Once the log grows past 2 MiB, it is renamed to
    /// maintenance.log.previous, replacing any earlier one, so at most about two logs' worth of
    /// text is kept.
    /// </summary>
    public void Log(string message)
    {
        Directory.CreateDirectory(DataDirectory);
        string file = Path.Combine(DataDirectory, "maintenance.log");
        if (File.Exists(file) && new FileInfo(file).Length > 2L * 1024 * 1024) File.Move(file, file + ".previous", true);
        File.AppendAllText(file, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
    }
}

internal static class PluginFiles
{
    public const string Binary = @"obs-plugins\64bit\quavotia-obs.dll", Multimedia = @"obs-plugins\64bit\Qt6Multimedia.dll",
                              Manifest = @"data\obs-plugins\quavotia-obs\install-manifest.json";
    public static readonly string[] DataDirectories =
    [
        @"data\obs-plugins\quavotia-obs", @"data\obs-plugins\quavotia",
        @"bin\64bit\data\obs-plugins\quavotia-obs", @"bin\64bit\data\obs-plugins\quavotia"
    ];

    /// <summary>
    /// Turns a package or manifest path into a backslash-separated relative path and accepts it
    /// only when it is one of the two known binaries or lies below one of the four data folders.
    /// For example, "obs-plugins/64bit/quavotia-obs.dll" becomes the Binary constant and is
    /// returned. Rooted paths, paths with a colon, and paths with empty, "." or ".." segments are
    /// rejected. Segments ending in a dot or a space are rejected too, because Windows trims those
    /// and they could name a different file.
    /// </summary>
    public static string Relative(string path)
    {
        string normalized = path.Replace('/', '\\');
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized) || normalized.Contains(':')
            || normalized.Split('\\').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ')))
            throw new InvalidDataException("Invalid plugin file path.");
        // StartsWith uses d plus a backslash, so a folder name that merely shares a prefix, such
        // as "quavotia-obs2", does not pass.
        if (normalized.Equals(Binary, StringComparison.OrdinalIgnoreCase) || normalized.Equals(Multimedia, StringComparison.OrdinalIgnoreCase)
            || DataDirectories.Any(d => normalized.StartsWith(d + @"\", StringComparison.OrdinalIgnoreCase))) return normalized;
        throw new InvalidDataException("The package contains a file outside QuavoTia plugin directories.");
    }

    /// <summary>
    /// Builds the absolute target of a validated relative path under root. It checks again that the
    /// result is still below root, then walks from the target up to the root itself and refuses any
    /// existing component that is a reparse point. That stops a junction from redirecting a write
    /// outside the tree.
    /// </summary>
    public static string Target(string root, string relative)
    {
        string rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string target = Path.GetFullPath(Path.Combine(rootPath, Relative(relative)));
        // The separator is appended so that a sibling folder such as "C:\OBS2" is not taken as
        // being inside "C:\OBS".
        if (!target.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Path escapes OBS.");
        for (string? item = target; item is not null && item.Length >= rootPath.Length; item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Plugin installation paths must not contain symbolic links or junctions.");
        return target;
    }

    /// <summary>
    /// Compares two paths as full paths, ignoring case and a trailing backslash, so "C:\OBS\" and
    /// "c:\obs" count as the same.
    /// </summary>
    public static bool Same(string a, string b) => Path.GetFullPath(a).TrimEnd('\\').Equals(Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
}

internal sealed class FileEntry
{
    public string RelativePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Owned defaults to true, so an entry that the serializer reads without this property counts
    /// as owned.
    /// </summary>
    public bool Owned { get; set; } = true;
}

internal sealed class InstallManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string Version { get; set; } = "";
    public string BuildId { get; set; } = "";
    public DateTimeOffset InstalledUtc { get; set; }
    public List<string> TestedObsVersions { get; set; } = [];
    public List<FileEntry> Files { get; set; } = [];
    /// <summary>
    /// Returns null when there is no manifest file. Any manifest that is present must pass every
    /// check below, or the method throws InvalidDataException.
    /// </summary>
    public static InstallManifest? Load(string root)
    {
        string file = PluginFiles.Target(root, PluginFiles.Manifest);
        if (!File.Exists(file)) return null; if (new FileInfo(file).Length > 1024 * 1024) throw new InvalidDataException("Installation manifest is too large.");
        using var document = JsonDocument.Parse(File.ReadAllText(file, System.Text.Encoding.UTF8));
        InstallManifest manifest;
        // A root with a "Files" property is read field by field. Only Version and the entries are
        // taken, so SchemaVersion stays 1 and TestedObsVersions stays empty. A missing entry
        // property makes GetProperty throw. Any other document goes through the serializer.
        if (document.RootElement.TryGetProperty("Files", out var files))
        {
            manifest = new() { Version = document.RootElement.GetProperty("Version").GetString() ?? "0.1.0" };
            foreach (var item in files.EnumerateArray()) manifest.Files.Add(new() { RelativePath = item.GetProperty("RelativePath").GetString() ?? "", Sha256 = item.GetProperty("Sha256").GetString() ?? "", Owned = item.GetProperty("Owned").GetBoolean() });
        }
        else manifest = JsonSerializer.Deserialize<InstallManifest>(document, JsonFiles.Options)!;
        // This null check covers the serializer result, which can be null for a JSON null
        // document. The limit of 2048 entries matches the limit that Recover applies to journal
        // operations.
        if (manifest == null || manifest.SchemaVersion != 1 || manifest.Files == null || manifest.Files.Count > 2048 || manifest.TestedObsVersions == null || manifest.Files.Any(e => e == null || string.IsNullOrEmpty(e.RelativePath) || string.IsNullOrEmpty(e.Sha256)))
            throw new InvalidDataException("Invalid installation manifest.");
        manifest.Version = Versions.NormalizeLegacy(manifest.Version);
        foreach (var e in manifest.Files)
        {
            // Called only for its checks: it throws on a path outside the plugin folders, and its
            // result is not needed.
            PluginFiles.Relative(e.RelativePath);
            // A SHA-256 digest in hex is exactly 64 characters.
            if (e.Sha256.Length != 64 || !e.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid installed checksum.");
        }
        // Paths are compared without regard to case, as Windows does, so "A.dll" and "a.dll" count
        // as a duplicate.
        if (manifest.Files.Select(e => e.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count)
            throw new InvalidDataException("Duplicate installation paths.");
        return manifest;
    }
}

internal sealed class SnapshotInfo
{
    public string Id { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string ObsRoot { get; set; } = "";
    public InstallManifest Manifest { get; set; } = new();
    public string Fingerprint { get; set; } = "";
    /// <summary>
    /// JsonIgnore keeps this display text out of the saved snapshot data.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Label => $"{Manifest.Version} - {CreatedAt.LocalDateTime:g}";
}

internal sealed class MaintenanceState
{
    public string ObsRoot { get; set; } = "";
    public bool Disabled { get; set; }
}

internal sealed class JournalOperation
{
    public string RelativePath { get; set; } = "";
    public bool MaintenanceFile { get; set; }
    public bool HadOriginal { get; set; }
    public string OriginalHash { get; set; } = "";
    public string BackupName { get; set; } = "";
    /// <summary>
    /// NewHash is null when the operation deletes the target instead of replacing it.
    /// </summary>
    public string? NewHash { get; set; }
    public string TemporaryName { get; set; } = "";
}

internal sealed class JournalData
{
    /// <summary>
    /// Schema 2 marks a journal that may contain a maintenance-file operation; ReplaceManager sets
    /// it and Recover checks for it.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string ObsRoot { get; set; } = "";
    public string ManagerDirectory { get; set; } = "";
    public List<JournalOperation> Operations { get; set; } = [];
    public bool Committed { get; set; }
}

internal sealed class DeploymentTransaction : IDisposable
{
    private readonly string _directory;
    private readonly JournalData _journal;
    private readonly Action<int>? _afterChange;
    private bool _finished;
    private string JournalFile => Path.Combine(_directory, "journal.json");

    /// <summary>
    /// The transaction folder is created inside the OBS root, and an empty journal is written
    /// before any file is touched, so Recover can find even a transaction that has made no changes.
    /// </summary>
    public DeploymentTransaction(string obsRoot, Action<int>? afterChange = null, string? managerDirectory = null)
    {
        _journal = new() { ObsRoot = Path.GetFullPath(obsRoot), ManagerDirectory = managerDirectory == null ? "" : Path.GetFullPath(managerDirectory) };
        _directory = Path.Combine(obsRoot, ".quavotia-transaction-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(_directory, "backup"));
        _afterChange = afterChange;
        JsonFiles.Write(JournalFile, _journal);
    }

    /// <summary>
    /// Used only by Recover, to roll back a journal read from disk; it has no change callback.
    /// </summary>
    private DeploymentTransaction(string directory, JournalData journal)
    {
        _directory = directory;
        _journal = journal;
    }

    public void Replace(string relative, string? stagedFile) => ReplaceFile(PluginFiles.Relative(relative), stagedFile, false);

    public void ReplaceManager(string? stagedFile)
    {
        if (string.IsNullOrWhiteSpace(_journal.ManagerDirectory)) throw new InvalidDataException("Missing maintenance directory.");
        _journal.SchemaVersion = 2; ReplaceFile("SeldaVio.exe", stagedFile, true);
    }

    /// <summary>
    /// Maintenance operations may only name SeldaVio.exe in the recorded manager directory. Every
    /// existing component of that path, up to the drive root, must not be a reparse point.
    /// </summary>
    private string Target(JournalOperation operation)
    {
        if (!operation.MaintenanceFile) return PluginFiles.Target(_journal.ObsRoot, operation.RelativePath);
        if (operation.RelativePath != "SeldaVio.exe" || string.IsNullOrWhiteSpace(_journal.ManagerDirectory)) throw new InvalidDataException("Invalid maintenance transaction target.");
        string target = Path.Combine(_journal.ManagerDirectory, operation.RelativePath);
        for (string? item = target; item != null; item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Maintenance paths must not contain symbolic links or junctions.");
        return target;
    }

    /// <summary>
    /// The order matters here. The original is hashed and copied with a flush into the backup, and
    /// the journal is written, before the target changes. After a crash at any point, the journal
    /// therefore points only at backups that exist. The new content is copied to a temporary file
    /// in the same folder and then moved over the target, so the target never holds a partial copy.
    /// </summary>
    private void ReplaceFile(string relative, string? stagedFile, bool maintenance)
    {
        var operation = new JournalOperation
        {
            RelativePath = relative, MaintenanceFile = maintenance, BackupName = Guid.NewGuid().ToString("N") + ".bak",
            TemporaryName = ".quavotia-" + Guid.NewGuid().ToString("N") + ".tmp", NewHash = stagedFile == null ? null : JsonFiles.Hash(stagedFile)
        };
        string target = Target(operation);
        operation.HadOriginal = File.Exists(target);
        if (operation.HadOriginal)
        {
            operation.OriginalHash = JsonFiles.Hash(target);
            CopyDurably(target, Path.Combine(_directory, "backup", operation.BackupName));
        }
        _journal.Operations.Add(operation);
        JsonFiles.Write(JournalFile, _journal);
        if (stagedFile == null) File.Delete(target);
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string temporary = Path.Combine(Path.GetDirectoryName(target)!, operation.TemporaryName);
            CopyDurably(stagedFile, temporary);
            File.Move(temporary, target, true);
        }
        // The callback receives the number of operations recorded so far, for example 3 after the
        // third file.
        _afterChange?.Invoke(_journal.Operations.Count);
    }

    public static void CopyDurably(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var input = File.OpenRead(source);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        // Flush(true) also flushes the operating system buffers to disk, so a backup or staged
        // copy survives a power loss.
        input.CopyTo(output); output.Flush(true);
    }

    public void Commit()
    {
        // Committed is saved before the folder is deleted. If the delete fails, Recover later sees
        // the committed journal and only removes the folder.
        _journal.Committed = true; JsonFiles.Write(JournalFile, _journal); _finished = true;
        try { Directory.Delete(_directory, true); } catch (IOException) { }
    }

    public void Rollback()
    {
        // Operations are undone in reverse. When one path was changed twice, the first backup,
        // which holds the true original, is restored last.
        foreach (var operation in _journal.Operations.AsEnumerable().Reverse())
        {
            string target = Target(operation);
            if (!IsSimpleName(operation.BackupName, ".bak") || !IsSimpleName(operation.TemporaryName, ".tmp"))
                throw new InvalidDataException("Invalid recovery journal filenames.");
            // The target must still match either its original or its new hash. If it matches
            // neither, something else changed it, so recovery stops and leaves the transaction
            // folder and its backups in place. For a deletion, NewHash is null and never matches.
            if (File.Exists(target))
            {
                string current = JsonFiles.Hash(target);
                if (!current.Equals(operation.OriginalHash, StringComparison.OrdinalIgnoreCase)
                    && !current.Equals(operation.NewHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("A plugin file was modified after an interrupted installation. Its backup has been retained: " + target);
            }
            // Files that existed are restored from a backup that has been checked against its
            // hash, again through a temporary file and a move. Files the transaction created are
            // deleted.
            if (operation.HadOriginal)
            {
                string backup = Path.Combine(_directory, "backup", operation.BackupName);
                if (!File.Exists(backup) || !JsonFiles.Hash(backup).Equals(operation.OriginalHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("An installation recovery backup is missing or damaged.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                string temporary = Path.Combine(Path.GetDirectoryName(target)!, operation.TemporaryName); CopyDurably(backup, temporary);
                File.Move(temporary, target, true);
            }
            else if (File.Exists(target)) File.Delete(target);
            string leftover = Path.Combine(Path.GetDirectoryName(target)!, operation.TemporaryName);
            if (File.Exists(leftover)) File.Delete(leftover);
        }
        _finished = true; Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Accepts only a bare file name with the expected suffix, so a tampered journal cannot point a
    /// backup or temporary name at another folder.
    /// </summary>
    private static bool IsSimpleName(string name, string suffix) => !string.IsNullOrEmpty(name) && Path.GetFileName(name) == name
        && !name.Contains(':') && name.EndsWith(suffix, StringComparison.Ordinal);

    /// <summary>
    /// Finds transaction folders left in the OBS root. Folders without a journal are skipped. A
    /// committed journal's folder is deleted; any other journal is rolled back. The first journal
    /// that fails a check throws, and later folders are not processed.
    /// </summary>
    public static void Recover(string obsRoot, string? managerDirectory = null)
    {
        if (!Directory.Exists(obsRoot)) return;
        foreach (string directory in Directory.GetDirectories(obsRoot, ".quavotia-transaction-*"))
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe recovery path.");
            string file = Path.Combine(directory, "journal.json"); if (!File.Exists(file)) continue;
            if (new FileInfo(file).Length > 2L * 1024 * 1024) throw new InvalidDataException("Invalid recovery journal size.");
            var journal = JsonFiles.Read<JournalData>(file);
            // A maintenance-file operation is accepted only in a schema-2 journal whose manager
            // directory matches the one the caller passes in. With no directory passed, such a
            // journal is refused.
            if (journal?.SchemaVersion is not (1 or 2) || !PluginFiles.Same(journal.ObsRoot, obsRoot) || journal.Operations == null || journal.Operations.Count > 2048
                || journal.Operations.Any(o => o == null) || (journal.Operations.Any(o => o.MaintenanceFile) && (journal.SchemaVersion != 2 || managerDirectory == null
                || !PluginFiles.Same(journal.ManagerDirectory, managerDirectory))))
                throw new InvalidDataException("Invalid recovery journal.");
            if (journal.Committed) Directory.Delete(directory, true);
            else new DeploymentTransaction(directory, journal).Rollback();
        }
    }

    /// <summary>
    /// Rolls back when neither Commit nor Rollback has finished, so leaving a using block without
    /// calling Commit undoes every change.
    /// </summary>
    public void Dispose() { if (!_finished) Rollback(); }
}

internal sealed class InstallationLock : IDisposable
{
    private readonly FileStream _stream;
    public InstallationLock(MaintenancePaths paths, string obsRoot)
    {
        string directory = Path.Combine(paths.DataDirectory, "locks"); Directory.CreateDirectory(directory);
        // The lock file is named after a hash of the upper-cased full path, with any trailing
        // backslash removed, so different spellings of the same root share one lock.
        string key = JsonFiles.TextHash(Path.GetFullPath(obsRoot).TrimEnd('\\').ToUpperInvariant());
        // FileShare.None makes the open exclusive. A second holder gets an IOException, which is
        // reported as another operation already running, until this instance is disposed.
        try { _stream = new FileStream(Path.Combine(directory, key + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException ex) { throw new IOException("Another QuavoTia maintenance operation is running.", ex); }
    }
    public void Dispose() => _stream.Dispose();
}
