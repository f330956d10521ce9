/*
 * Runs the launcher window. The constructor loads saved preferences and builds the download source
 * and installer. Loading the window then either renders a preview image and closes, or runs a
 * release check. Every long action goes through Work, which sets the busy flag and creates a fresh
 * cancellation source, so only one action runs at a time. Check stores the verified feed bytes and
 * release that Install and the primary button depend on. Closing while busy is put off: the
 * current action is cancelled, and Work closes the window once it ends.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using EVDELIA.Launcher.Core;

namespace EVDELIA.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Root folder for launcher data; the preferences file, download cache and log all live under
    /// it.
    /// </summary>
    readonly string data;
    readonly string publicKey;
    readonly DownloadSource source;
    readonly GameInstaller installer;
    /// <summary>
    /// When set, the window runs in preview mode: it skips loading preferences, renders itself to
    /// this PNG path and closes, and ClosingWindow saves nothing.
    /// </summary>
    readonly string? renderPath;
    /// <summary>
    /// Raw feed bytes and the verified release parsed from them, both from the last successful
    /// Check; Install hands these bytes to the installer.
    /// </summary>
    byte[]? feed;
    ReleaseManifest? release;
    /// <summary>
    /// Non-null only while Work is running; Cancel and window closing signal through it.
    /// </summary>
    CancellationTokenSource? cancellation;
    bool busy;
    /// <summary>
    /// Set when an install is cancelled; it turns the primary button into RESUME and sends
    /// PrimaryClick straight to Install.
    /// </summary>
    bool paused;
    /// <summary>
    /// Set by ClosingWindow during busy work so that Work's finally block closes the window
    /// afterwards.
    /// </summary>
    bool closing;
    /// <summary>
    /// Tick count of the last progress update shown, used to throttle updates within one phase to
    /// one per 75 ms.
    /// </summary>
    long lastProgress;
    string phase = "";
    /// <summary>
    /// Result of the latest game launch, written into the diagnostics archive.
    /// </summary>
    string startupStatus = "No game launch checked in this launcher session.";

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    static extern int GetSystemMetrics(int index);

    public MainWindow(string key, Uri origin, string? preview, string? testData = null)
    {
        InitializeComponent();
        // The testData argument, when given, replaces the default data root.
        data = SafePaths.Root(testData ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "EVDELIA Co-op"));
        publicKey = key;
        renderPath = preview;
        source = new DownloadSource(origin, origin.IsLoopback);
        installer = new(source, key, "alpha", Path.Combine(data, "Cache"), null);
        var preferences = new Preferences(Path.Combine(data, "Game"), "Player");
        if (preview is null)
        {
            try
            {
                // Any failure here, including a game folder that SafePaths.Root rejects, falls
                // back to default preferences.
                var path = SafePaths.Under(data, "launcher.json");
                if (File.Exists(path))
                    preferences = JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(path), ReleaseFormat.Json)
                        ?? preferences;
                // The result is discarded; the call only validates the folder, so a throw triggers
                // the fallback.
                SafePaths.Root(preferences.GameFolder);
            }
            catch
            {
                preferences = new Preferences(Path.Combine(data, "Game"), "Player");
            }
        }
        FolderBox.Text = preferences.GameFolder;
        NicknameBox.Text = preferences.Nickname;
        Loaded += LoadedWindow;
        Closing += ClosingWindow;

        // Disposes the source and any cancellation source still left.
        Closed += (_, _) =>
        {
            source.Dispose(); cancellation?.Dispose();
        };
        // No release is known yet, so the primary button is enabled only if a game already exists
        // in the folder.
        RefreshButtons();
    }

    async void LoadedWindow(object sender, RoutedEventArgs e)
    {
        if (renderPath is not null)
        {
            Status("Downloads are not available yet", "Choose your game folder in Settings.");
            // Waiting at ApplicationIdle priority lets pending layout and rendering finish before
            // the capture.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var element = (FrameworkElement)Content;
            element.UpdateLayout();
            // The size is truncated to whole pixels at 96 DPI.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)element.ActualWidth, (int)element.ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(element);
            Directory.CreateDirectory(Path.GetDirectoryName(renderPath)!);
            using var stream = File.Create(renderPath);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            encoder.Save(stream);
            Close();
            return;
        }
        await Check();
    }

    void Status(string title, string detail)
    {
        StatusTitle.Text = title;
        StatusDetail.Text = detail;
    }

    void RefreshButtons()
    {
        // If inspecting the folder throws, these stay false or null, so the folder is treated as
        // not installed.
        var installed = false;
        var rollback = false;
        InstallationState? state = null;
        try
        {
            installed = GameSession.Exists(FolderBox.Text);
            state = installer.Installed(FolderBox.Text);
            rollback = state is not null && installer.CanRollback(FolderBox.Text);
        }
        catch (Exception ex)
        {
            // The message is shown only when no action is running, so it doesn't overwrite
            // progress text.
            if (!busy) Status("Installation needs attention", ex.Message);
        }
        // An update means an available release with no recorded install or a higher sequence;
        // installed 7 and release 8 gives UPDATE, while equal sequences give PLAY.
        var update = release?.Available == true &&
            (state is null || release.Sequence > state.Sequence);
        // RESUME wins over the other labels, but only while the release is still available.
        PrimaryButton.Content = paused && release?.Available == true ? "RESUME" :
            !installed ? "INSTALL" : !update ? "PLAY" : "UPDATE";
        // Enabled when there is a game to play or a release to install.
        PrimaryButton.IsEnabled = !busy && (installed || release?.Available == true);
        CheckButton.IsEnabled = !busy;
        FolderButton.IsEnabled = !busy;
        NicknameBox.IsEnabled = !busy;
        RepairButton.IsEnabled = !busy && installed && release?.Available == true;
        RestoreButton.IsEnabled = !busy && rollback;
        PrereqButton.IsEnabled = !busy && File.Exists(PrerequisitePath());

        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Cancel stays disabled during the Installing, Restoring and Launching phases.
        CancelButton.IsEnabled = busy && phase is not ("Installing" or "Restoring" or "Launching");
        VersionLabel.Text = state?.Version ?? "";
    }

    async Task Work(Func<CancellationToken, Task> action, bool install = false)
    {
        // A call while another action runs is silently ignored.
        if (busy) return;
        busy = true; phase = ""; closing = false; lastProgress = 0;
        cancellation = new();
        RefreshButtons();
        try
        {
            await action(cancellation.Token);
            paused = false;
        }
        catch (OperationCanceledException)
        {
            // A cancelled install marks the download paused so the primary button offers RESUME;
            // any other cancellation clears it.
            paused = install;
            Status(install ? "Download paused" : "Check cancelled", install
                    ? "Select Resume to continue." : "");
        }
        catch (Exception ex)
        {
            Status("Unable to complete this step", ex.Message);
            Log(ex);
        }
        finally
        {
            busy = false;
            Progress.Visibility = Visibility.Collapsed;
            // Disposed and set to null before any close, so the Closed handler finds nothing left
            // to dispose.
            cancellation.Dispose();
            cancellation = null;
            RefreshButtons();
            // Close raises Closing again; busy is now false, so preferences are saved and the
            // window closes.
            if (closing) Close();
        }
    }

    Task Check() => Work(async token =>
    {
        Status("Checking updates…", "");
        // Cleared before downloading, so a failed or cancelled check leaves no stale release for
        // Install.
        feed = null;
        release = null;
        var bytes = await source.Feed("alpha", token);
        var verified = ReleaseFormat.Verify(bytes, publicKey, "alpha", false);
        var root = SafePaths.Root(FolderBox.Text);
        // Recovery runs on a pool thread, only if the folder exists and the game isn't running.
        if (Directory.Exists(root) && !GameInstaller.IsGameRunning(root))
            await Task.Run(() => installer.Recover(root), token);
        var installed = installer.Installed(root);
        // A release older than the installed one is refused; with installed 9 and feed 8 this
        // throws, and feed and release stay null.
        if (installed is not null && verified.Available &&
            verified.Sequence < installed.Sequence)
            throw new InvalidDataException(
                "An outdated release was rejected. Your installed version is unchanged.");
        feed = bytes;
        release = verified;
        // Three outcomes: no release available, the same sequence already installed, or a download
        // is needed.
        if (!verified.Available)
            Status(GameSession.Exists(root) ? "Ready to play" : "Downloads are not available yet",
                GameSession.Exists(root) ? "" : "Choose your game folder in Settings.");
        else if (installed?.Sequence == verified.Sequence)
            Status("Ready to play", "");
        else
            Status(GameSession.Exists(root) ? "Update available" : "Ready to install",
                "Download size: " + Bytes(verified.Files.Sum(f => f.Size)));
    });

    async void CheckClick(object s, RoutedEventArgs e) => await Check();

    async void PrimaryClick(object s, RoutedEventArgs e)
    {
        InstallationState? installed;
        try
        {
            // This is read outside Work, so its own failure is reported and logged here.
            installed = installer.Installed(FolderBox.Text);
        }
        catch (Exception ex)
        {
            Status("Installation needs attention", ex.Message);
            Log(ex);
            return;
        }
        // The same test as the button label: paused or newer release means install, otherwise
        // launch.
        if (paused || (release?.Available == true &&
            (installed is null || release.Sequence > installed.Sequence)))
        {
            await Install();
            return;
        }
        await Work(async token =>
        {
            phase = "Launching";
            RefreshButtons();
            var root = SafePaths.Root(FolderBox.Text);
            SavePreferences();
            // Recovery runs again just before starting the game, on a pool thread.
            await Task.Run(() => installer.Recover(root), token);
            // GetSystemMetrics index 4096 (SM_REMOTESESSION) is nonzero in a remote desktop session.
            var start = GameSession.Prepare(root, NicknameBox.Text, GetSystemMetrics(4096) != 0);
            // startupStatus is updated at each stage, so diagnostics show where the launch
            // stopped.
            startupStatus = "Game launch requested; co-op runtime not yet confirmed.";
            // Process.Start can return null when no new process was started; that case becomes an
            // IOException.
            using var process = Process.Start(start)
                ?? throw new IOException("Windows could not start the game.");
            try
            {
                await GameSession.WaitForRuntime(process, root, token);
                startupStatus = "Co-op runtime started successfully.";
            }
            catch (Exception error)
            {
                // The failure is recorded and then rethrown, so Work still reports and logs it.
                startupStatus = "Co-op startup failed: " + error.Message;
                throw;
            }
            Status("Game launched", "");
        }, false);
    }

    /// <summary>
    /// Repair runs the same install path with the stored feed.
    /// </summary>
    async void RepairClick(object s, RoutedEventArgs e) => await Install();

    Task Install() => Work(async token =>
    {
        // Requires a successful Check that found an available release.
        if (feed is null || release?.Available != true)
            throw new IOException("Check for an available release first.");
        var root = SafePaths.Root(FolderBox.Text);
        SavePreferences();
        // Progress created on the UI thread posts its callbacks to that thread, so the lambda can
        // update controls.
        var progress = new Progress<WorkProgress>(p =>
        {
            // Reports that arrive after Work has finished are dropped.
            if (!busy) return;
            var now = Environment.TickCount64;
            // Within one phase, reports at 0, 40 and 80 ms show only at 0 and 80; a phase change
            // always shows.
            if (phase == p.Phase && now - lastProgress < 75) return;
            phase = p.Phase;
            lastProgress = now;
            CancelButton.IsEnabled = phase != "Installing";
            Progress.Visibility = Visibility.Visible;
            Progress.Value = p.Percent;
            // Downloading shows bytes, such as "12.5 MB / 250.0 MB (5%)"; other phases show only
            // the percent.
            Status(p.Phase, p.Phase == "Downloading" ? $"{Bytes(p.Done)} / {Bytes(p.Total)} ({p.Percent:0}%)"
                : $"{p.Percent:0}%");
        });
        // The install runs on a pool thread and observes the token.
        var result = await Task.Run(() => installer.Install(root, feed, progress, token), token);
        // "Files verified." appears only when the install changed no files.
        Status("Ready to play", result.ChangedFiles == 0 ? "Files verified." : "");
    }, true);

    void CancelClick(object s, RoutedEventArgs e)
    {
        // Has effect only while Work is running; the button is disabled so it can't be pressed
        // again.
        cancellation?.Cancel();
        CancelButton.IsEnabled = false;
    }

    async void FolderClick(object s, RoutedEventArgs e) => await ChooseFolder();

    async Task ChooseFolder()
    {
        SettingsPopup.IsOpen = false;
        var dialog = new OpenFolderDialog
        {
            Title = "Select EVDELIA Co-op game folder",
            Multiselect = false,
        };
        // The dialog starts in the current folder only if that folder exists.
        if (Directory.Exists(FolderBox.Text)) dialog.InitialDirectory = FolderBox.Text;
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The chosen folder is normalized and validated; clearing paused drops RESUME before
            // Check runs for the new folder.
            FolderBox.Text = SafePaths.Root(dialog.FolderName);
            paused = false;
            SavePreferences();
            await Check();
        }
        catch (Exception ex) { Status("Folder unavailable", ex.Message); }
    }

    void SettingsClick(object s, RoutedEventArgs e) => SettingsPopup.IsOpen = !SettingsPopup.IsOpen;

    void CloseSettingsClick(object s, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        try { SavePreferences(); }
        catch (Exception ex) { Status("Unable to save settings", ex.Message); Log(ex); }
    }

    async void RestoreClick(object s, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "Restore the files from before the last update? Saved games and personal settings will be kept.",
            "Restore previous version", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The folder is captured at confirmation time, and that folder is the one rolled back.
        var folder = FolderBox.Text;
        await Work(async token =>
        {
            phase = "Restoring";
            RefreshButtons();
            // No token is passed, so the rollback runs to completion once started.
            await Task.Run(() => installer.Rollback(folder));
            Status("Previous version restored", "The last file update has been undone.");
        });
    }

    /// <summary>
    /// The prerequisite installer's path inside the game folder; RefreshButtons enables its button
    /// only when the file exists.
    /// </summary>
    string PrerequisitePath() => SafePaths.Under(SafePaths.Root(FolderBox.Text), "Engine/Extras/Redist/en-us/UE4PrereqSetup_x64.exe", true);

    void PrereqClick(object s, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(PrerequisitePath()) { UseShellExecute = true }); }
        catch (Exception ex) { Status("Unable to open prerequisites", ex.Message); Log(ex); }
    }

    void WebsiteClick(object s, RoutedEventArgs e) => OpenUrl("https://coop-game.example/");
    void DiscordClick(object s, RoutedEventArgs e) => OpenUrl("https://discord.gg/INVITE_CODE");

    void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Status("Unable to open the browser", ex.Message); }
    }

    /// <summary>
    /// Written through AtomicWrite; the nickname is trimmed, the folder is stored as shown.
    /// </summary>
    void SavePreferences() => SafePaths.AtomicWrite(SafePaths.Under(data, "launcher.json"),
        ReleaseFormat.Serialize(new Preferences(FolderBox.Text, NicknameBox.Text.Trim())));

    void ClosingWindow(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // In preview mode the window closes without saving preferences.
        if (renderPath is not null) return;
        if (busy)
        {
            // The close is refused, the action is cancelled, and Work closes the window once it
            // finishes.
            e.Cancel = true;
            closing = true;
            cancellation?.Cancel();
            Status("Finishing the current step", "The launcher will close after files are left in a consistent state.");
            return;
        }
        // Save failures are ignored so the window can still close.
        try { SavePreferences(); } catch { }
    }

    /// <summary>
    /// The game folder is replaced first, then the profile path, both ignoring case; a folder
    /// inside the profile therefore becomes &lt;game-folder&gt; instead of &lt;user&gt;\….
    /// </summary>
    string Redact(string value) => value
        .Replace(FolderBox.Text, "<game-folder>", StringComparison.OrdinalIgnoreCase)
        .Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<user>",
            StringComparison.OrdinalIgnoreCase);

    void Log(Exception ex)
    {
        try
        {
            var path = SafePaths.Under(data, "launcher.log");
            // Past 2 MiB (2,097,152 bytes) the log is deleted, so logging starts fresh.
            if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024) File.Delete(path);
            Directory.CreateDirectory(data);
            // Each entry is a UTC ISO 8601 timestamp followed by the redacted exception text.
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {Redact(ex.ToString())}\n");
        }
        catch { }
    }

    void DiagnosticsClick(object s, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save launcher diagnostics",
            Filter = "ZIP archive|*.zip",
            FileName = $"EVDELIA_Launcher_Diagnostics_{DateTime.Now:yyyyMMdd-HHmmss}.zip",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using var output = File.Create(dialog.FileName);
            using var archive = new ZipArchive(output, ZipArchiveMode.Create);
            // Each entry's writer is disposed before the next entry is created, since a ZipArchive
            // in Create mode allows only one open entry stream at a time.
            using (var writer = new StreamWriter(archive.CreateEntry("launcher-status.txt").Open()))
                writer.Write($"EVDELIA Co-op Launcher\n{DateTimeOffset.UtcNow:O}\n"
                    + $"Windows {Environment.OSVersion.Version}\n"
                    + $"{Redact(StatusTitle.Text)}\n{Redact(StatusDetail.Text)}\n"
                    + $"{VersionLabel.Text}\n");
            using (var writer = new StreamWriter(archive.CreateEntry("game-startup.txt").Open()))
                writer.WriteLine(Redact(startupStatus));
            var log = SafePaths.Under(data, "launcher.log");
            // The log entry is added only if a log exists.
            if (File.Exists(log))
            {
                using var writer = new StreamWriter(archive.CreateEntry("launcher.log").Open());
                writer.Write(Redact(File.ReadAllText(log)));
            }
            Status("Diagnostics saved", "The archive contains launcher status and errors. Account credentials and game saves are not included.");
        }
        catch (Exception ex) { Status("Unable to save diagnostics", ex.Message); }
    }

    /// <summary>
    /// Binary units: 1,572,864 bytes gives "1.5 MB"; anything from 1 GiB up uses GB, so
    /// 2,147,483,648 gives "2.00 GB".
    /// </summary>
    static string Bytes(long bytes) => bytes < 1024L * 1024 * 1024
        ? $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1073741824.0:0.00} GB";
}
