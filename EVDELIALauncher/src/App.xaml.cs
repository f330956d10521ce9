/*
 * Starts the launcher by turning command-line switches into a preview path, an isolated data
 * folder and a metadata base address, then hands them to MainWindow with the embedded verification
 * key. A per-user named mutex blocks a second interactive instance. Startup errors are shown in a
 * dialog and end the app with code 1.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace EVDELIA.Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept for the app's lifetime so the mutex stays held; it stays null in preview runs.
        /// </summary>
        Mutex? instance;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                string? previewPath = null;
                string? dataPath = null;
                Uri metadataBase = new("https://downloads.gamehost.example/");
                for (int i = 0; i < e.Args.Length; i++)
                {
                    // Each switch takes the next argument as its value; a switch with no value
                    // after it falls through to the unknown-argument error.
                    if (e.Args[i] == "--render-preview" && i + 1 < e.Args.Length)
                        previewPath = Path.GetFullPath(e.Args[++i]);
                    else if (e.Args[i] == "--test-data-directory" && i + 1 < e.Args.Length)
                        dataPath = Path.GetFullPath(e.Args[++i]);
                    else if (e.Args[i] == "--test-origin" && i + 1 < e.Args.Length)
                    {
                        Uri candidate = new(e.Args[++i]);
                        if (!candidate.IsLoopback || candidate.Scheme != "http") throw new ArgumentException(
                            "The test endpoint must be a local HTTP server.");
                        metadataBase = candidate;
                    }
                    else throw new ArgumentException("Unknown launcher argument.");
                }
                // Checked after the loop, so switch order doesn't matter.
                if (dataPath is not null && !metadataBase.IsLoopback) throw new ArgumentException(
                    "An isolated test data folder requires a local test endpoint.");
                // Preview rendering skips the single-instance check and can run beside an open
                // launcher.
                if (previewPath is null)
                {
                    instance = new Mutex(true,
                        @"Local\EVDELIA.Coop.Launcher." + Environment.UserName, out bool owner);
                    if (!owner)
                    {
                        MessageBox.Show("EVDELIA Co-op Launcher is already open.", "EVDELIA Co-op");
                        Shutdown();
                        return;
                    }
                }
                using StreamReader reader = new(Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "release-public.pem") ?? throw new IOException("The release verification key is missing."));
                MainWindow = new MainWindow(reader.ReadToEnd(), metadataBase, previewPath, dataPath);
                MainWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Unable to start EVDELIA Co-op Launcher",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Null-conditional because preview runs and earlier failures never create the mutex.
            instance?.Dispose();
            base.OnExit(e);
        }
    }
}
