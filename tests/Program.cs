/*
 * Helpers that run the built SeldaVio.exe under mono and create temporary folders for each test,
 * plus a test that exports the payload and checks its manifest. Folders from Folder and Obs have
 * unique names and are not deleted here, so tests share no files.
 */
using System.Diagnostics;
using Xunit;

namespace QuavoTia.Setup.Tests;

/// <summary>Runs the built SeldaVio.exe as the README does: under Mono with MONO_IOMAP=all.</summary>
internal static class Built
{
    public static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "SeldaVio.exe");

    /// <summary>The repository's stubs/ folder, where the README runs the silent jobs.</summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));

    public static int Run(params string[] args) => RunExe(Exe, args);

    public static int RunExe(string exe, params string[] args)
    {
        using var process = Start(exe, args);
        process.WaitForExit();
        return process.ExitCode;
    }

    public static Process Start(string exe, params string[] args)
    {
        // Each argument is wrapped in double quotes so that paths with spaces, such as "QuavoTia
        // OBS", reach the program as one argument.
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = Stubs };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(start)!;
    }

    /// <summary>A new OBS folder holding the stand-in obs64.exe (OBS 31.0.0).</summary>
    public static string Obs()
    {
        var root = Folder();
        Directory.CreateDirectory(Path.Combine(root, "bin", "64bit"));
        // Only obs64.exe is copied; the plugin folders appear when the payload is installed.
        File.Copy(Path.Combine(Stubs, "obs-studio", "bin", "64bit", "obs64.exe"), Path.Combine(root, "bin", "64bit", "obs64.exe"));
        return root;
    }

    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "seldavio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

public class ProgramTests
{
    [Fact]
    public void ExportPayloadListsEveryFileWithItsHash()
    {
        var directory = Path.Combine(Built.Folder(), "payload");
        Assert.Equal(0, Built.Run("--export-payload", directory));
        var manifest = JsonFiles.Read<InstallManifest>(Path.Combine(directory, "payload.json"));
        var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f) != "payload.json").ToList();
        Assert.Equal(files.Count, manifest.Files.Count);
        foreach (var entry in manifest.Files)
            Assert.Equal(JsonFiles.Hash(Path.Combine(directory, entry.RelativePath.Replace('\\', '/'))), entry.Sha256);
        Assert.Equal("2.1.0", manifest.Version);
    }
}
