/*
 * Runs a maintenance window that reads the chosen OBS folder, shows the installed plugin and
 * maintenance versions, lists the bundled release plus any published ones with their change notes,
 * and runs install, update, repair, rollback, disable and uninstall through SetupEngine. Every
 * action button goes through RunAsync, which lets one operation run at a time, locks the inputs
 * and records ExitCode. CheckUpdates and RunAsync exclude each other through the _busy and
 * _checking flags. Folder and selection changes refresh the button states and reload the notes.
 * When the form closes, it cancels pending fetches, downloads and note loads through _lifetime.
 */
namespace QuavoTia.Setup;
sealed class MaintenanceForm : Form {
    /// <summary>
    /// _lifetime is cancelled in FormClosed, which stops any catalogue fetch, changelog load or
    /// package download still running.
    /// </summary>
    readonly SetupEngine _engine; readonly SetupOptions _options; readonly UpdateClient _updates = new(); readonly CancellationTokenSource _lifetime = new();
    readonly TextBox _root = new() { Dock = DockStyle.Top }; readonly Label _installed = new() { AutoSize = true };
    readonly Label _tested = new() { AutoSize = true }; readonly Label _status = new() { AutoSize = true, MaximumSize = new(700, 0) };
    readonly ComboBox _versions = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList }; readonly TextBox _notes = new() { Dock = DockStyle.Top, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    readonly FlowLayoutPanel _buttons = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
    readonly ProgressBar _progress = new() { Dock = DockStyle.Top }; readonly List<ReleaseInfo> _releases = [];
    Button _install, _update, _repair, _rollback, _disable, _remove; readonly Button _browse = new() { Text = "Browse...", AutoSize = true }; readonly Button _check = new() { Text = "Check for updates", AutoSize = true };
    /// <summary>
    /// _busy is set for the whole of RunAsync and _checking for the whole of CheckUpdates. _removed
    /// and _handoff make RunAsync close the form instead of reloading notes.
    /// </summary>
    bool _busy, _checking, _removed, _handoff;
    /// <summary>
    /// Ensures options.TargetVersion is preselected only on the first successful catalogue load, so
    /// later checks do not override the user's choice.
    /// </summary>
    bool _targetApplied;
    /// <summary>
    /// _notesGeneration goes up on each ShowNotes call, so only the newest call may write to
    /// _notes. _noteCache keeps changelogs by version and build for the form's lifetime.
    /// </summary>
    CancellationTokenSource? _notesLifetime; readonly Dictionary<string, string> _noteCache = []; int _notesGeneration;
    /// <summary>
    /// 0 after the last action succeeded (or if none ran), 1 after the last one threw.
    /// </summary>
    public int ExitCode { get; private set; }
    Button Create(string text, Func<Task> action) {
        // Routing clicks through RunAsync applies the busy guard and error handling to every
        // action. Buttons appear in the flow panel in creation order.
        var button = new Button { Text = text, AutoSize = true, Margin = new(0,8,8,8) }; button.Click += async (_,_) => await RunAsync(action); _buttons.Controls.Add(button); return button; }
    public MaintenanceForm(SetupEngine engine, SetupOptions options) {
        _engine = engine; _options = options; Text = "QuavoTia Maintenance"; StartPosition = FormStartPosition.CenterScreen; MinimumSize = new(740,600); ClientSize = new(780,660); Font = SystemFonts.MessageBoxFont;
        // Only row 6, the notes box, takes a percentage height, so it absorbs all spare vertical
        // space while the other rows size to their content.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), ColumnCount = 1, RowCount = 10 }; for (var i=0;i<10;i++) panel.RowStyles.Add(new(i==6 ? SizeType.Percent : SizeType.AutoSize,i==6?100:0));
        panel.Controls.Add(new Label { Text="QuavoTia OBS", AutoSize=true, Font=new(Font.FontFamily,16,FontStyle.Bold) },0,0);
        panel.Controls.Add(new Label { Text="OBS folder", AutoSize=true, Margin=new(0,14,0,4) },0,1);
        var rootRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize=true, ColumnCount=2 }; rootRow.ColumnStyles.Add(new(SizeType.Percent,100)); rootRow.ColumnStyles.Add(new(SizeType.AutoSize)); rootRow.Controls.Add(_root,0,0); rootRow.Controls.Add(_browse,1,0); panel.Controls.Add(rootRow,0,2);
        panel.Controls.Add(_installed,0,3);
        var versionRow = new TableLayoutPanel { Dock=DockStyle.Top, AutoSize=true, ColumnCount=2, Margin=new(0,12,0,0) }; versionRow.ColumnStyles.Add(new(SizeType.Percent,100)); versionRow.ColumnStyles.Add(new(SizeType.AutoSize)); versionRow.Controls.Add(_versions,0,0); versionRow.Controls.Add(_check,1,0); panel.Controls.Add(versionRow,0,4);
        panel.Controls.Add(_tested,0,5); panel.Controls.Add(_notes,0,6); panel.Controls.Add(_buttons,0,7); panel.Controls.Add(_progress,0,8); panel.Controls.Add(_status,0,9); Controls.Add(panel);
        // Install and Update run the same method; they differ only in when RefreshInstallation
        // enables them.
        _install = Create("Install", () => InstallSelected());
        _update = Create("Update", () => InstallSelected());
        _repair = Create("Repair", Repair);
        _rollback = Create("Roll back", Rollback);
        // The folder text is read on the UI thread before Task.Run, because WinForms controls must
        // not be read from a worker thread.
        _disable = Create("Disable plugin", async () => { if (!Confirm("Temporarily disable QuavoTia in OBS? Your scenes and settings will be kept.")) return; var root=_root.Text; await Task.Run(()=>_engine.Disable(root));});
        // _removed is set only if Uninstall returns without throwing; RunAsync then closes the
        // window.
        _remove = Create("Uninstall", async () => { if (!Confirm("Remove QuavoTia OBS and its maintenance application? Your OBS scenes and settings will be kept.")) return; var root=_root.Text; await Task.Run(()=>_engine.Uninstall(root)); _removed=true;});
        // The initial folder is assigned before TextChanged is subscribed, so it does not trigger
        // the handler; later edits and Browse do.
        _root.Text = options.ObsRoot ?? engine.GetDefaultObsRoot(); _root.TextChanged += async (_,_) => { RefreshInstallation(); await ShowNotes(); }; _browse.Click += (_,_) => BrowseRoot(); _check.Click += async (_,_) => await CheckUpdates();
        // Subscribed before the next line sets SelectedIndex, so the constructor already loads
        // notes for the bundled release.
        _versions.SelectedIndexChanged += async (_,_) => { RefreshInstallation(); await ShowNotes(); };
        // The bundled release starts as the only choice, so offline maintenance works before or
        // without a catalogue.
        _versions.Items.Add(new ReleaseChoice(engine.EmbeddedRelease,true)); _versions.SelectedIndex=0; _status.Text="Ready.";
        // With ApplyUpdate, the install starts as soon as the window shows, using the untested
        // setting from the options. Recover then runs on any existing folder, and its errors only
        // reach the status line.
        Shown += async (_,_) => { if (_options.ApplyUpdate) { var root=_root.Text; await RunAsync(() => Task.Run(() => _engine.Install(root, _options.AllowUntested, false))); }
            if (Directory.Exists(_root.Text)) { var root=_root.Text; try { await Task.Run(() => _engine.Recover(root)); } catch (Exception error) { _status.Text = error.Message; } }
            if (!IsDisposed) { RefreshInstallation(); await CheckUpdates(); }};
        // Closing is blocked only while an action runs; an update check is simply cancelled by
        // FormClosed.
        FormClosing += (_,e) => { if (_busy) { e.Cancel=true; _status.Text="Please wait for the maintenance operation to finish."; } };
        FormClosed += (_,_) => { _notesLifetime?.Cancel(); _lifetime.Cancel(); _updates.Dispose(); _lifetime.Dispose(); };
        // Only focuses the Uninstall button; the user must still click it.
        if (options.Action=="uninstall") ActiveControl=_remove;
        RefreshInstallation(); }
    void BrowseRoot() { using var dialog=new FolderBrowserDialog{Description="Choose the OBS folder",ShowNewFolderButton=false};
        // Assigning _root.Text raises TextChanged, which refreshes the installation and the notes.
        if (Directory.Exists(_root.Text)) dialog.SelectedPath=_root.Text; if (dialog.ShowDialog(this)==DialogResult.OK) _root.Text=dialog.SelectedPath; }
    /// <summary>
    /// The default button is No, so pressing Enter declines.
    /// </summary>
    bool Confirm(string message) => MessageBox.Show(this, message, "QuavoTia OBS", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)==DialogResult.Yes;
    /// <summary>
    /// Returns true without asking when the engine reports this OBS as tested, or when the options
    /// allow untested versions. Otherwise the user decides; an empty tested list shows as
    /// "unknown".
    /// </summary>
    bool AllowUntested(IEnumerable<string> tested) { if (_engine.Tested(_root.Text,tested)) return true;
        if (!_options.AllowUntested) return Confirm($"OBS {SetupEngine.ObsVersion(_root.Text)} has not been tested with this release.\nTested OBS versions: {string.Join(", ",tested.DefaultIfEmpty("unknown"))}\n\nContinue anyway?");
        return true; }
    /// <summary>
    /// A null manifest means no plugin. The label grows in parts, e.g. "Installed: 1.2.0 (disabled)
    /// |   Maintenance: 1.3.0   |   Setup: 1.4.0".
    /// </summary>
    void RefreshInstallation() { try { var manifest=_engine.Installed(_root.Text); _installed.Text=manifest==null?"Plugin not installed":$"Installed: {manifest.Version}{(_engine.State.Disabled?" (disabled)":"")}";
        // A registered maintenance version of "0.0.0" is treated as none, so the running setup
        // version is shown instead.
        var maintenanceVersion=_engine.RegisteredMaintenanceVersion; _installed.Text += maintenanceVersion=="0.0.0" ? $"   |   Setup: {_engine.ApplicationVersion}" : $"   |   Maintenance: {maintenanceVersion}";
        if (maintenanceVersion!="0.0.0" && maintenanceVersion!=_engine.ApplicationVersion) _installed.Text+=$"   |   Setup: {_engine.ApplicationVersion}";
        var selection=_versions.SelectedItem as ReleaseChoice; var installed=manifest!=null; _install.Enabled=!_busy && !installed && SetupEngine.IsObsRoot(_root.Text);
        // The null-forgiving manifest! relies on installed being tested earlier in the same &&
        // chain.
        _update.Enabled=!_busy && installed && selection!=null && UpdateSelection.CanUpdate(selection.Release.Version,manifest!.Version,maintenanceVersion); _repair.Enabled=!_busy && installed && SetupEngine.IsObsRoot(_root.Text);
        // Disable also requires the plugin DLL to be present. Any exception disables all six
        // action buttons and shows the message.
        _rollback.Enabled=!_busy && installed; _disable.Enabled=!_busy && installed && File.Exists(PluginFiles.Target(_root.Text,PluginFiles.Binary)); _remove.Enabled=!_busy && installed; } catch (Exception error) { _status.Text=error.Message; _install.Enabled=_update.Enabled=_repair.Enabled=_rollback.Enabled=_disable.Enabled=_remove.Enabled=false; } }
    /// <summary>
    /// Returns silently if a check or an action is already running, so the two never overlap.
    /// </summary>
    async Task CheckUpdates() { if (_checking || _busy) return; _checking=true; _check.Enabled=false; _status.Text="Checking for updates...";
        // _releases keeps only the fetched releases, which Repair and Rollback search. The combo
        // gets the bundled release merged with them.
        try { var releases=await _updates.FetchAsync(_lifetime.Token); if (IsDisposed) return; var choices=ReleaseChoice.Merge(_engine.EmbeddedRelease,releases); _releases.Clear(); _releases.AddRange(releases); _versions.Items.Clear(); _versions.Items.AddRange(choices.Cast<object>().ToArray());
            // E.g., TargetVersion "2.1.0" found at index 3 selects index 3 on the first load; a
            // missing target or any later load selects index 0. The flag is set only after a
            // successful fetch.
            var target=_targetApplied ? -1 : choices.FindIndex(choice=>choice.Release.Version==_options.TargetVersion); _versions.SelectedIndex=target>=0?target:0; _targetApplied=true; _status.Text=releases.Count==0?"No published releases yet. The included installer is available.":"Release catalogue loaded."; }
        catch (OperationCanceledException) { if (!IsDisposed) _status.Text="Update check timed out. Offline maintenance is available."; }
        catch (Exception error) { if (!IsDisposed) _status.Text="Updates unavailable. Offline maintenance is available. " + error.Message; }
        finally { _checking=false; if (!IsDisposed) { _check.Enabled=!_busy; RefreshInstallation(); } } }
    /// <summary>
    /// Cancels the previous note load before checking the selection, so an older pending call
    /// cannot overwrite the box even when nothing is selected.
    /// </summary>
    async Task ShowNotes() { if (IsDisposed) return; int generation = ++_notesGeneration; _notesLifetime?.Cancel(); if (_versions.SelectedItem is not ReleaseChoice choice) return; var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The tested versions show at once; the notes follow after the delay.
        _notesLifetime = cancellation; _tested.Text = "Tested OBS: " + string.Join(", ", choice.Release.TestedObsVersions);
        // Folder and choices are captured before awaiting, so edits made during the load do not
        // mix into this run.
        string root = _root.Text;
        var choices = _versions.Items.Cast<ReleaseChoice>().ToList();
        // The 180 ms wait debounces quick selection changes: a newer call cancels this one before
        // any network work starts.
        try { await Task.Delay(180, cancellation.Token);
            var installed = _engine.Installed(root)?.Version; var sections = new List<string>();
            // The key joins version and build id with a colon, so two builds of one version are
            // cached separately.
            foreach (var entry in ReleaseNotes.Since(installed, choice, choices)) { cancellation.Token.ThrowIfCancellationRequested(); var key=entry.Release.Version+":"+entry.Release.BuildId;
                // Bundled entries use the engine's embedded changelog; others are downloaded once
                // and cached.
                try { if (!_noteCache.TryGetValue(key,out var markdown)) { markdown=entry.Bundled?_engine.Changelog:await _updates.ChangelogAsync(entry.Release,cancellation.Token); _noteCache[key]=markdown; }
                    // A failure in one entry becomes a placeholder section, while cancellation
                    // passes to the outer handler.
                    sections.Add("Version "+entry.Release.Version+"\n" + ReleaseNotes.SingleVersion(markdown)); } catch (Exception error) when (error is not OperationCanceledException) { sections.Add("Version "+entry.Release.Version+"\nChangelog unavailable: "+error.Message); } }
            // Cancellation ends silently. The finally clears _notesLifetime only if it still
            // points to this call's source, leaving a newer call's source alone.
            if (!IsDisposed && generation==_notesGeneration) _notes.Text=string.Join("\n\n",sections).ReplaceLineEndings(Environment.NewLine); } catch (OperationCanceledException) { } catch (Exception error) { if (!IsDisposed && generation==_notesGeneration) _notes.Text="Changelog unavailable: "+error.Message; } finally { if (ReferenceEquals(_notesLifetime,cancellation)) _notesLifetime=null; cancellation.Dispose(); } }
    /// <summary>
    /// Three paths: the bundled release installs in-process. A release newer than this application
    /// is downloaded and handed to MaintenanceLauncher, and _handoff closes the form. Any other
    /// release installs in-process.
    /// </summary>
    async Task InstallSelected() { if (_versions.SelectedItem is not ReleaseChoice choice) return; if (!SetupEngine.IsObsRoot(_root.Text)) throw new IOException("Choose a valid OBS folder."); if (!AllowUntested(choice.Release.TestedObsVersions)) return; string root = _root.Text;
        // Untested is passed as true here because AllowUntested already approved it.
        if (choice.Bundled) await Task.Run(() => _engine.Install(root, true, false));
        else if (Versions.Parse(choice.Release.Version)>Versions.Parse(_engine.ApplicationVersion)) { SetupEngine.EnsureObsClosed(root); var package=await _updates.DownloadAsync(choice.Release,_engine.Paths.Packages,_lifetime.Token); MaintenanceLauncher.StartUpdate(package,choice.Release,root,true); _handoff=true; }
        else await _engine.InstallReleaseAsync(root,choice.Release,_updates,true,_lifetime.Token,false); }
    /// <summary>
    /// recoveryOnly is true when a local snapshot matches both the installed version and build.
    /// </summary>
    async Task Repair() { var installed=_engine.Installed(_root.Text)??throw new IOException("No plugin installation found."); if (!Confirm($"Repair QuavoTia {installed.Version}?")) return; if (!AllowUntested(installed.TestedObsVersions)) return; bool recoveryOnly=_engine.Snapshots(_root.Text).Any(s=>s.Manifest.Version==installed.Version&&s.Manifest.BuildId==installed.BuildId);
        string root = _root.Text;
        // Repairs in place from a snapshot or the bundled build. Otherwise it reinstalls the same
        // version and build from the cache or the fetched catalogue, and throws if neither has it.
        if (recoveryOnly || installed.BuildId==_engine.EmbeddedRelease.BuildId) await Task.Run(() => _engine.Repair(root, true));
        else { var choice=_engine.CachedRelease(installed)??_releases.FirstOrDefault(r=>r.Version==installed.Version&&r.BuildId==installed.BuildId)
                ?? throw new IOException("This installed release is not cached or published. Select another available release.");
            await _engine.InstallReleaseAsync(root,choice,_updates,true,_lifetime.Token,true); } }
    async Task Rollback() { var installed=_engine.Installed(_root.Text)??throw new IOException("No plugin installation found.");
        // Local snapshots are offered except the one matching the current installation.
        var choices=_engine.Snapshots(_root.Text).Where(s=>s.Manifest.Version!=installed.Version||s.Manifest.BuildId!=installed.BuildId).Select(s=>new RollbackChoice($"{s.Label} (local)",s,null)).ToList();
        // Adds older published releases not already covered by a snapshot version. E.g., installed
        // 2.0.0, a snapshot of 1.5.0 and releases 1.5.0 and 1.4.0 give the snapshot entry plus
        // "1.4.0 (download)".
        choices.AddRange(_releases.Where(r=>Versions.Parse(r.Version)<Versions.Parse(installed.Version)&&!choices.Any(c=>c.Snapshot?.Manifest.Version==r.Version)).Select(r=>new RollbackChoice($"{r.Version} (download)",null,r)));
        if (choices.Count==0) throw new IOException("No previous release is available yet.");
        using var dialog=new Form{Text="Roll back QuavoTia",StartPosition=FormStartPosition.CenterParent,ClientSize=new(520,160),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};
        // Local snapshots come first, so the newest-listed snapshot is preselected when any
        // exists.
        var combo=new ComboBox{Left=16,Top=20,Width=486,DropDownStyle=ComboBoxStyle.DropDownList}; combo.Items.AddRange(choices.Cast<object>().ToArray()); combo.SelectedIndex=0;
        var ok=new Button{Text="Roll back",Left=280,Top=100,Width=105,DialogResult=DialogResult.OK}; var cancel=new Button{Text="Cancel",Left=395,Top=100,Width=105,DialogResult=DialogResult.Cancel};
        dialog.Controls.AddRange([combo,ok,cancel]); dialog.AcceptButton=ok; dialog.CancelButton=cancel;
        // Each choice holds either a snapshot or a release, so Release! is reached only for
        // download entries.
        if (dialog.ShowDialog(this)!=DialogResult.OK || combo.SelectedItem is not RollbackChoice choice) return; var tested=choice.Snapshot?.Manifest.TestedObsVersions ?? choice.Release!.TestedObsVersions;
        string root=_root.Text;
        // Restores the chosen snapshot by id after the confirm and untested checks; maintenance
        // files are not rolled back.
        if (choice.Snapshot!=null) { if (!Confirm($"Roll back the plugin to {choice.Snapshot.Manifest.Version}? Maintenance will stay current.")) return; if (!AllowUntested(tested)) return; await Task.Run(()=>_engine.Restore(root,choice.Snapshot.Id,true,false)); }
        else { if (!Confirm($"Roll back the plugin to {choice.Release!.Version}? Maintenance will stay current.")) return; if (!AllowUntested(tested)) return; await _engine.InstallReleaseAsync(_root.Text,choice.Release,_updates,true,_lifetime.Token,false); } }
    /// <summary>
    /// Ignored while another action or an update check runs. The finally block re-enables the
    /// inputs, refreshes the button states and then closes the form after uninstall or handoff, or
    /// reloads the notes.
    /// </summary>
    async Task RunAsync(Func<Task> action) { if (_busy || _checking) return; _busy=true; _root.Enabled=_browse.Enabled=_versions.Enabled=_check.Enabled=false; foreach (Control button in _buttons.Controls) button.Enabled=false; _progress.Style=ProgressBarStyle.Marquee; _status.Text="Working...";
        // The error is shown both on the status line and in a message box.
        try { await action(); _status.Text="Ready."; ExitCode=0; } catch (Exception error) { ExitCode=1; _status.Text=error.Message; MessageBox.Show(this,error.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error); }
        finally { _busy=false; _progress.Style=ProgressBarStyle.Blocks; _root.Enabled=_browse.Enabled=_versions.Enabled=_check.Enabled=true; RefreshInstallation(); if (_removed || _handoff) Close(); else await ShowNotes(); } }
    /// <summary>
    /// ToString supplies the text the rollback combo displays.
    /// </summary>
    sealed record RollbackChoice(string Label,SnapshotInfo? Snapshot,ReleaseInfo? Release) { public override string ToString()=>Label; }
}
