/*
 * Exercises SetupEngine's jobs in-process: install, repair, disable, roll back, uninstall and
 * recovery of an interrupted file transaction. xUnit builds a new instance for each test, so every
 * test gets its own data folder and a fresh OBS folder. The second class runs the built program
 * instead and sits in the "machine" collection.
 */
using Xunit;

namespace QuavoTia.Setup.Tests;

/// <summary>The silent jobs through the engine, in isolated mode.</summary>
public class SilentJobTests
{
    readonly SetupEngine _engine = new(new MaintenancePaths(Built.Folder()), executable: Built.Exe);
    readonly string _root = Built.Obs();
    string Plugin => Path.Combine(_root, "obs-plugins", "64bit", "quavotia-obs.dll");

    [Fact]
    public void InstallWritesPayloadAndState()
    {
        _engine.Install(_root);
        Assert.True(File.Exists(Plugin));
        Assert.Equal("2.1.0", _engine.Installed(_root)!.Version);
        Assert.Equal(_root, _engine.State.ObsRoot);
        // The OBS folder's obs64.exe reports 31.0.0, which the embedded release lists as tested.
        Assert.True(_engine.Tested(_root, _engine.EmbeddedRelease.TestedObsVersions));
    }

    [Fact]
    public void UntestedObsIsRefusedUnlessAllowed()
    {
        var release = JsonFiles.Read<ReleaseInfo>(Path.Combine(Built.Stubs, "..", "src", "payload", "release.json"));
        // With 30.0.0 as the only tested version, the 31.0.0 obs64.exe fails the check, so Install
        // throws before writing the plugin; allowUntested overrides this.
        release.TestedObsVersions = ["30.0.0"];
        var engine = new SetupEngine(_engine.Paths, release, executable: Built.Exe);
        Assert.Throws<IOException>(() => engine.Install(_root));
        Assert.False(File.Exists(Plugin));
        engine.Install(_root, allowUntested: true);
        Assert.True(File.Exists(Plugin));
    }

    [Fact]
    public void NotAnObsFolderIsRefused()
    {
        Assert.Throws<IOException>(() => _engine.Install(Built.Folder()));
    }

    [Fact]
    public void RepairRestoresChangedAndDeletedFiles()
    {
        _engine.Install(_root);
        File.WriteAllText(Plugin, "changed");
        var icon = Path.Combine(_root, "data", "obs-plugins", "quavotia-obs", "icons", "mic.svg");
        File.Delete(icon);
        _engine.Repair(_root, false);
        // The payload's quavotia-obs.dll is empty, so a length of 0 shows the changed copy was
        // replaced with the original.
        Assert.Equal(0, new FileInfo(Plugin).Length);
        Assert.True(File.Exists(icon));
    }

    [Fact]
    public void FilesThatAreNotOwnedAreNotOverwritten()
    {
        var multimedia = Path.Combine(_root, "obs-plugins", "64bit", "Qt6Multimedia.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(multimedia)!);
        // Qt6Multimedia.dll is a payload file; a copy that is already there and not owned by the
        // installation makes Install throw and is left untouched.
        File.WriteAllText(multimedia, "someone else's");
        Assert.Throws<IOException>(() => _engine.Install(_root));
        Assert.Equal("someone else's", File.ReadAllText(multimedia));
        File.Delete(multimedia);
        _engine.Install(_root);
        // Even repair leaves a changed Qt6Multimedia.dll alone.
        File.WriteAllText(multimedia, "changed");
        Assert.Throws<IOException>(() => _engine.Repair(_root, false));
        // Repair also throws on a fresh OBS folder where nothing is installed.
        Assert.Throws<IOException>(() => _engine.Repair(Built.Obs(), false));
    }

    [Fact]
    public void DisableRemovesOnlyThePluginBinary()
    {
        _engine.Install(_root);
        _engine.Disable(_root);
        Assert.False(File.Exists(Plugin));
        Assert.True(_engine.State.Disabled);
        Assert.True(File.Exists(Path.Combine(_root, "obs-plugins", "64bit", "Qt6Multimedia.dll")));
    }

    [Fact]
    public void RollbackRestoresTheChosenSnapshot()
    {
        _engine.Install(_root);
        _engine.Disable(_root);
        // Install followed by Disable leaves exactly one snapshot; restoring it brings the plugin
        // binary back.
        var snapshot = Assert.Single(_engine.Snapshots(_root));
        _engine.Restore(_root, snapshot.Id, false);
        Assert.True(File.Exists(Plugin));
        // A malformed ID is rejected with InvalidDataException, while a well-formed 32-digit one
        // with no snapshot behind it gives IOException.
        Assert.Throws<InvalidDataException>(() => _engine.Restore(_root, "not-a-snapshot", false));
        Assert.Throws<IOException>(() => _engine.Restore(_root, Guid.NewGuid().ToString("N"), false));
    }

    [Fact]
    public void UninstallRemovesFilesAndState()
    {
        _engine.Install(_root);
        // other.dll is not in the payload, so Uninstall must leave it; uninstalling a second time
        // throws because nothing is installed.
        File.WriteAllText(Path.Combine(_root, "obs-plugins", "64bit", "other.dll"), "kept");
        _engine.Uninstall(_root);
        Assert.Null(_engine.Installed(_root));
        Assert.False(File.Exists(_engine.Paths.StateFile));
        Assert.True(File.Exists(Path.Combine(_root, "obs-plugins", "64bit", "other.dll")));
        Assert.Throws<IOException>(() => _engine.Uninstall(_root));
    }

    [Fact]
    public void RecoverRollsBackAnInterruptedTransaction()
    {
        _engine.Install(_root);
        var staged = Path.Combine(Built.Folder(), "new.dll");
        File.WriteAllText(staged, "half-done");
        // Only Replace is called on the transaction, leaving the staged file in place of the
        // plugin and a .quavotia-transaction-* folder in the OBS root, as an interrupted install
        // would.
        new DeploymentTransaction(_root).Replace(PluginFiles.Binary, staged);
        Assert.Equal("half-done", File.ReadAllText(Plugin));
        // Recover undoes the replacement, bringing back the empty payload binary, and removes the
        // transaction folder.
        _engine.Recover(_root);
        Assert.Equal(0, new FileInfo(Plugin).Length);
        Assert.Empty(Directory.GetDirectories(_root, ".quavotia-transaction-*"));
    }
}

/// <summary>
/// The built program outside isolated mode, run from stubs/ as the README says: the machine's
/// data folder, registry, shortcut and PowerShell stand-in are all used, so these run one by one.
/// </summary>
[Collection("machine")]
public class SilentProgramTests
{
    /// <summary>
    /// The no-argument MaintenancePaths uses the machine's data folder, which the built program
    /// also writes to and which its uninstall removes.
    /// </summary>
    static string Data => new MaintenancePaths().DataDirectory;
    static string Manager => Path.Combine(Built.Stubs, "QuavoTia OBS", "SeldaVio.exe");

    [Fact]
    public void InstallRelocatedRepairAndUninstallWithCleanup()
    {
        var root = Built.Obs();
        Assert.Equal(0, Built.Run("/silent", "/obsroot:" + root));
        Assert.True(File.Exists(Manager));
        var shortcut = File.ReadAllBytes(Path.Combine(Built.Stubs, "QuavoTia Maintenance.lnk"));
        // Save writes the shortcut target in Encoding.Default, so decoding the whole file the same
        // way exposes the manager's path.
        Assert.Contains(Path.Combine("QuavoTia OBS", "SeldaVio.exe"), System.Text.Encoding.Default.GetString(shortcut));

        // The installed manager relaunches from a work copy, which waits for it and repairs.
        var plugin = Path.Combine(root, "obs-plugins", "64bit", "quavotia-obs.dll");
        File.WriteAllText(plugin, "changed");
        // The manager exits with 0 once its work copy is started, before the repair is done, so
        // the test polls for up to 30 seconds until the plugin is empty again.
        Assert.Equal(0, Built.RunExe(Manager, "/silent", "--action:repair", "/obsroot:" + root));
        Assert.True(SpinWait.SpinUntil(() => new FileInfo(plugin).Length == 0, 30_000));
        Assert.True(Directory.Exists(Path.Combine(Data, "work", "maintenance-workers")));
        Thread.Sleep(2000);

        Assert.Equal(0, Built.Run("/uninstall", "/silent", "/obsroot:" + root));
        Assert.False(File.Exists(plugin));
        Assert.False(File.Exists(Path.Combine(Built.Stubs, "QuavoTia Maintenance.lnk")));
        // The data folder and the manager may only disappear after the uninstall process returns,
        // so the test polls for up to 60 seconds.
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(Data) && !File.Exists(Manager), 60_000));
    }

    [Fact]
    public void ErrorsExitWithOneAndAreLogged()
    {
        var root = Built.Obs();
        // Four failures, in order: an unknown argument, a rollback with no snapshot, an empty
        // --snapshot: value and a folder without obs64.exe. Each exits with 1 and leaves its
        // message in maintenance.log.
        foreach (var args in new[] { ["/silent", "--bogus"], ["/silent", "--action:rollback", "/obsroot:" + root],
            ["/silent", "--action:rollback", "--snapshot:", "/obsroot:" + root], new[] { "/silent", "/obsroot:" + Built.Folder() } })
        {
            Assert.Equal(1, Built.Run(args));
        }
        var log = File.ReadAllText(Path.Combine(Data, "maintenance.log"));
        Assert.Contains("Unknown or incomplete setup argument: --bogus", log);
        Assert.Contains("A snapshot ID is required.", log);
        Assert.Contains("Missing value for --snapshot:", log);
        Assert.Contains("Choose the OBS folder", log);
    }
}
