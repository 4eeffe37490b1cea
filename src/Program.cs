/*
 * Entry point that parses the command line and waits for any launching process. It then exports
 * the payload, relaunches from a work copy, runs one maintenance action silently, or shows the
 * maintenance window. Relocation is tried before the update handoff is checked, so a run from the
 * installed manager hands off without validating it. Any exception is logged and becomes exit code
 * 1, with a message box unless a silent switch was passed.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;

namespace QuavoTia.Setup
{
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            var options = SetupOptions.Parse(args);
            // Waiting comes first, so a relaunched process does not start working while its
            // launcher is still running.
            MaintenanceLauncher.WaitForParent(options.WaitParent);
            var engine = new SetupEngine();
            // Export is handled before relocation, so it runs from whichever executable was
            // started.
            if (options.ExportDirectory is not null)
            {
                engine.ExportPayload(options.ExportDirectory);
                return 0;
            }
            if (MaintenanceLauncher.RelocateInstalledApplication(engine, args)) return 0;
            // An update run must name an OBS root and carry the build ID and SHA-256 that
            // StartUpdate passed. These are compared with the embedded release and with this
            // executable's own hash, and the embedded release version must also equal the
            // application version.
            if (options.ApplyUpdate && (options.ObsRoot is null
                || options.ExpectedBuild != engine.EmbeddedRelease.BuildId
                || engine.EmbeddedRelease.Version != engine.ApplicationVersion
                || options.ExpectedHash is null
                || !JsonFiles.Hash(Environment.ProcessPath!).Equals(options.ExpectedHash, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("The maintenance update handoff could not be verified.");

            if (options.Silent)
            {
                // Without a root option, the engine's default OBS root is used.
                var root = options.ObsRoot ?? engine.GetDefaultObsRoot();
                switch (options.Action)
                {
                    case "uninstall": engine.Uninstall(root); break;
                    case "disable": engine.Disable(root); break;
                    case "repair": engine.Repair(root, options.AllowUntested); break;
                    // Rollback needs a --snapshot: value to name the snapshot to restore.
                    case "rollback":
                        engine.Restore(root, options.SnapshotId ?? throw new ArgumentException("A snapshot ID is required."),
                            options.AllowUntested, false);
                        break;
                    case "install": engine.Install(root, options.AllowUntested); break;
                    default: throw new ArgumentException("Unsupported maintenance action.");
                }
                return 0;
            }

#if NET
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using var maintenance = new MaintenanceForm(engine, options);
            Application.Run(maintenance);
            return maintenance.ExitCode;
        }
        catch (Exception ex)
        {
            try { new MaintenancePaths().Log(ex.ToString()); } catch { }
            // The raw arguments are checked here because parsing them may be what failed.
            if (!args.Any(a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                               a.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                               a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) ||
                               a.Equals("--quiet", StringComparison.OrdinalIgnoreCase)))
                MessageBox.Show(ex.Message, "QuavoTia Maintenance", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

/// <summary>
/// Holds the parsed command line. A repeated option keeps its last value, and Action defaults to
/// install.
/// </summary>
sealed class SetupOptions
{
    public bool Silent { get; set; }
    public bool AllowUntested { get; set; }
    public string? ObsRoot { get; set; }
    public string? ExportDirectory { get; set; }
    public string? SnapshotId { get; set; }
    public string? WaitParent { get; set; }
    public string? TargetVersion { get; set; }
    public bool ApplyUpdate { get; set; }
    public string? ExpectedBuild { get; set; }
    public string? ExpectedHash { get; set; }
    public string Action { get; set; } = "install";

    public static SetupOptions Parse(string[] args)
    {
        var options = new SetupOptions();
        // Each argument is matched against the branches in order, and an argument that matches
        // none throws. A bare --export-payload takes the following argument as its directory.
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            // Bare switches must match exactly and case-sensitively, while prefixed options go
            // through TryValue and ignore case.
            if (arg is "/silent" or "--silent" or "/quiet" or "--quiet") options.Silent = true;
            else if (arg is "/uninstall" or "--uninstall") options.Action = "uninstall";
            else if (arg == "--allow-untested-obs") options.AllowUntested = true;
            else if (arg == "--apply-update") options.ApplyUpdate = true;
            else if (TryValue(arg, "/obsroot:", out var root) || TryValue(arg, "--obs-root:", out root)
                     || TryValue(arg, "/path:", out root) || TryValue(arg, "--path=", out root))
                options.ObsRoot = root;
            else if (TryValue(arg, "--export-payload:", out var export)) options.ExportDirectory = export;
            else if (arg == "--export-payload" && index + 1 < args.Length) options.ExportDirectory = args[++index];
            else if (TryValue(arg, "--action:", out var action)) options.Action = action.ToLowerInvariant();
            else if (TryValue(arg, "--snapshot:", out var snapshot)) options.SnapshotId = snapshot;
            else if (TryValue(arg, "--wait-parent:", out var parent)) options.WaitParent = parent;
            else if (TryValue(arg, "--target-version:", out var target)) options.TargetVersion = target;
            else if (TryValue(arg, "--expected-build:", out var expectedBuild)) options.ExpectedBuild = expectedBuild;
            else if (TryValue(arg, "--expected-sha256:", out var expectedSha)) options.ExpectedHash = expectedSha;
            else throw new ArgumentException("Unknown or incomplete setup argument: " + arg);
        }
        return options;
    }

    /// <summary>
    /// Returns false when the prefix does not match. A matching prefix with an empty value after
    /// surrounding quotes are stripped throws instead, so --snapshot:"" fails while
    /// --snapshot:"abc" yields abc.
    /// </summary>
    private static bool TryValue(string arg, string prefix, out string value)
    {
        value = "";
        if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        value = arg[prefix.Length..].Trim('"');
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Missing value for " + prefix);
        return true;
    }
}
}
