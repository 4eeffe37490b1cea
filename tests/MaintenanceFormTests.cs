/*
 * Drives MaintenanceForm as a user would. It reads the form's private controls and fields by
 * reflection, against an engine with its own temporary data folder and a fresh OBS folder for each
 * test. One test walks the root text box through an empty folder, a plain OBS folder, an
 * installation and a disabled one. The other installs 2.0.0 and then 2.1.0, seeds the online
 * release list and reads what the roll-back dialog offers.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace QuavoTia.Setup.Tests;

/// <summary>The window's own rules, through MaintenanceForm as Program creates it.</summary>
public class MaintenanceFormTests
{
    readonly SetupEngine _engine = new(new MaintenancePaths(Built.Folder()), executable: Built.Exe);
    readonly string _root = Built.Obs();

    /// <summary>
    /// If the named private field is missing, GetField returns null and this throws a
    /// NullReferenceException, so a renamed field makes the test fail.
    /// </summary>
    static T Field<T>(MaintenanceForm form, string name) =>
        (T)typeof(MaintenanceForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Lists the enabled buttons in a fixed order, such as "install" or
    /// "update,repair,rollback,remove", so each assertion compares one string.
    /// </summary>
    static string Enabled(MaintenanceForm form) => string.Join(",", new[] { "_install", "_update", "_repair", "_rollback", "_disable", "_remove" }
        .Where(name => Field<Button>(form, name).Enabled).Select(name => name.TrimStart('_')));

    [Fact]
    public void ButtonsFollowTheFolderAndInstallation()
    {
        using var form = new MaintenanceForm(_engine, new SetupOptions { ObsRoot = Built.Folder() });
        Assert.Equal("", Enabled(form));
        Assert.Contains("Setup: 2.1.0", Field<Label>(form, "_installed").Text);
        Field<TextBox>(form, "_root").Text = _root;
        Assert.Equal("install", Enabled(form));
        _engine.Install(_root);
        // A TextBox raises TextChanged only when its text differs, so adding a separator makes the
        // form re-read the folder after Install; the results show that a trailing separator names
        // the same installation.
        Field<TextBox>(form, "_root").Text = _root + "/";
        // No maintenance application is registered here, so the same version may still update it.
        Assert.Equal("update,repair,rollback,disable,remove", Enabled(form));
        Assert.StartsWith("Installed: 2.1.0", Field<Label>(form, "_installed").Text);
        _engine.Disable(_root);
        Field<TextBox>(form, "_root").Text = _root;
        Assert.Equal("update,repair,rollback,remove", Enabled(form));
        Assert.Contains("(disabled)", Field<Label>(form, "_installed").Text);
    }

    [Fact]
    public void RollBackListsOlderSnapshotsAndUncoveredReleases()
    {
        var older = JsonFiles.Read<ReleaseInfo>(Path.Combine(Built.Stubs, "..", "src", "payload", "release.json"));
        older.Version = "2.0.0";
        older.BuildId = "2.0.0-source";
        new SetupEngine(_engine.Paths, older, executable: Built.Exe).Install(_root);
        _engine.Install(_root);
        using var form = new MaintenanceForm(_engine, new SetupOptions { ObsRoot = _root });
        Field<List<ReleaseInfo>>(form, "_releases").AddRange(new[] { "2.2.0", "2.0.0", "1.9.0" }
            .Select(version => new ReleaseInfo { Version = version, BuildId = version }));
        string[]? listed = null;
        // ShowDialog pumps messages and raises Application.Idle, so this handler finds the open
        // roll-back dialog, copies its choices and cancels it, which lets Rollback finish.
        void Read(object? sender, EventArgs e)
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Roll back QuavoTia");
            if (dialog is null) return;
            listed = dialog.Controls.OfType<ComboBox>().Single().Items.Cast<object>().Select(o => o.ToString()!).ToArray();
            dialog.DialogResult = DialogResult.Cancel;
        }
        Application.Idle += Read;
        try { ((Task)typeof(MaintenanceForm).GetMethod("Rollback", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null)!).Wait(); }
        finally { Application.Idle -= Read; }
        Assert.NotNull(listed);
        Assert.Equal(2, listed!.Length);
        Assert.StartsWith("2.0.0 - ", listed[0]);
        Assert.EndsWith("(local)", listed[0]);
        Assert.Equal("1.9.0 (download)", listed[1]);
    }
}
