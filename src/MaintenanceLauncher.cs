/*
 * Hands maintenance work between processes: a run from the installed manager copies itself to a
 * hash-named work folder and relaunches from there, and a downloaded update installer is started
 * only after it is checked against the chosen release. Start gives each child a --wait-parent
 * token that names the launching process by ID and start time. WaitForParent, run in the child,
 * blocks until that exact process has exited.
 */
using System.Diagnostics;

namespace QuavoTia.Setup;

internal static class MaintenanceLauncher
{
    /// <summary>
    /// The start time guards against a later process that reuses the same ID, because WaitForParent
    /// compares both parts.
    /// </summary>
    public static string ParentToken()
    {
        using var current = Process.GetCurrentProcess();
        return $"{current.Id}:{current.StartTime.ToUniversalTime().Ticks}";
    }

    public static void WaitForParent(string? value)
    {
        if (value is null) return;
        var parts = value.Split(':');
        // Malformed tokens are rejected, and so are tokens that name this process.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var id)
            || !long.TryParse(parts[1], out var ticks) || id == Environment.ProcessId)
            throw new ArgumentException("Invalid maintenance handoff.");
        Process parent;
        // A parent that has already exited can no longer be found by its ID, so there is nothing
        // to wait for.
        try { parent = Process.GetProcessById(id); }
        catch (ArgumentException) { return; }
        using (parent)
        {
            // A different start time means the ID now belongs to an unrelated process, so that
            // process is not waited on. A parent that exits before its start time is read is gone
            // as well.
            try { if (parent.StartTime.ToUniversalTime().Ticks != ticks) return; }
            catch (InvalidOperationException) { return; }
            if (!parent.WaitForExit(30_000))
                throw new IOException("Close the previous QuavoTia maintenance window and retry.");
        }
    }

    public static void Start(string executable, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true
        };
        foreach (var arg in arguments) info.ArgumentList.Add(arg);
        info.ArgumentList.Add("--wait-parent:" + ParentToken()); // Last token wins.
        using var child = Process.Start(info) ?? throw new IOException("Could not start the maintenance application.");
    }

    public static bool RelocateInstalledApplication(SetupEngine engine, string[] arguments)
    {
        var executable = Environment.ProcessPath!;
        // Only a run from the installed manager executable relocates, and any other executable
        // carries on in the current process.
        if (!PluginFiles.Same(executable, engine.Paths.ManagerExe)) return false;

        var expectedHash = JsonFiles.Hash(executable);
        var workDirectory = Path.Combine(engine.Paths.DataDirectory, "work", "maintenance-workers", expectedHash);
        var worker = Path.Combine(workDirectory, "SeldaVio.exe");
        // A work copy whose content still hashes to the running executable is reused. Otherwise a
        // fresh copy is written under a temporary name and moved into place only after its hash
        // matches.
        if (!File.Exists(worker) || JsonFiles.Hash(worker) != expectedHash)
        {
            Directory.CreateDirectory(workDirectory);
            var copy = Path.Combine(workDirectory, Guid.NewGuid().ToString("N") + ".tmp");
            DeploymentTransaction.CopyDurably(executable, copy);
            try
            {
                if (JsonFiles.Hash(copy) != expectedHash)
                    throw new IOException("Maintenance work copy verification failed.");
                File.Move(copy, worker, true);
            }
            finally
            {
                if (File.Exists(copy)) File.Delete(copy);
            }
        }
        // Tokens inherited from this process's own parent are dropped, so the child waits for this
        // process instead.
        Start(worker, arguments.Where(a => !a.StartsWith("--wait-parent:", StringComparison.OrdinalIgnoreCase)));
        return true;
    }

    public static void StartUpdate(string installer, ReleaseInfo release, string root, bool allowUntested)
    {
        if (new FileInfo(installer).Length != release.Installer.SizeBytes
            || !JsonFiles.Hash(installer).Equals(release.Installer.Sha256, StringComparison.OrdinalIgnoreCase)
            || Versions.NormalizeObs(FileVersionInfo.GetVersionInfo(installer).FileVersion ?? "") != release.Version)
            throw new InvalidDataException("The downloaded maintenance application does not match the selected release.");
        var args = new List<string>
        {
            "--apply-update",
            "/obsroot:" + Path.GetFullPath(root),
            "--expected-build:" + release.BuildId,
            "--expected-sha256:" + release.Installer.Sha256
        };
        if (allowUntested) args.Add("--allow-untested-obs");
        Start(installer, args);
    }
}
