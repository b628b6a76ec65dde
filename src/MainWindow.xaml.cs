/*
 * Runs a self-update when the window loads. ParseArgs first fills the three fields from the
 * command line. The handler then waits up to ten seconds for the given process to exit and
 * downloads the URL to a temp file while the progress bar updates. It then either unpacks a zip
 * into the target's folder or swaps in a single executable, starts the target and shuts down. Any
 * failure shows a message box and also shuts down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;

namespace TruckStudioUpdater
{
    public partial class MainWindow : Window
    {
        private string _downloadUrl;
        private string _targetPath;
        /// <summary>
        /// Stays 0 when /pid is absent or not an integer, which skips the wait for the parent.
        /// </summary>
        private int _parentPid;

        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Because this is async void, exceptions after the argument check are caught by the
        /// surrounding try rather than by a caller.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ParseArgs();

            // The URL and target are both required, but the pid is optional.
            if (string.IsNullOrEmpty(_downloadUrl) || string.IsNullOrEmpty(_targetPath))
            {
                MessageBox.Show("Invalid updater parameters.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return;
            }

            try
            {
                // Wait for parent process to exit
                if (_parentPid > 0)
                {
                    StatusLabel.Text = "Waiting for TruckStudio to close...";
                    // Runs on the thread pool so the window stays responsive. Exceptions are
                    // swallowed, so a pid whose process has already exited counts as closed. After
                    // 10 seconds the update continues even if the process is still running.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            Process parent = Process.GetProcessById(_parentPid);
                            parent.WaitForExit(10000); // 10 second timeout
                        }
                        catch { }
                    });
                }

                StatusLabel.Text = "Downloading updates...";
                
                // The match ignores case, so ".ZIP" counts. A URL such as "x.zip?v=2" does not end
                // in .zip and is handled as an executable.
                bool isZip = _downloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                string tempFile = Path.Combine(Path.GetTempPath(), isZip ? "TruckStudio_temp.zip" : "TruckStudio_temp.exe");

                using (WebClient client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, ev) =>
                    {
                        // Progress events may arrive off the UI thread, so the control updates are
                        // marshalled through the Dispatcher.
                        this.Dispatcher.Invoke(() =>
                        {
                            DownloadProgress.Value = ev.ProgressPercentage;
                            ProgressText.Text = $"{ev.ProgressPercentage}%";
                        });
                    };

                    await client.DownloadFileTaskAsync(new Uri(_downloadUrl), tempFile);
                }

                StatusLabel.Text = "Installing updates...";
                await System.Threading.Tasks.Task.Delay(500); // Give UI time to update

                if (isZip)
                {
                    // The zip unpacks beside the target. For example, target
                    // C:\Apps\TS\TruckStudio.exe extracts into C:\Apps\TS.
                    string extractPath = Path.GetDirectoryName(_targetPath);
                    ExtractZipAndOverwrite(tempFile, extractPath);
                    try { File.Delete(tempFile); } catch { }
                }
                else
                {
                    // File.Move fails if the destination exists, so the old file must go first. If
                    // it is locked, it is renamed to .bak, and any older backup is deleted.
                    if (File.Exists(_targetPath))
                    {
                        try { File.Delete(_targetPath); }
                        catch {
                            string backupPath = _targetPath + ".bak";
                            if (File.Exists(backupPath)) File.Delete(backupPath);
                            File.Move(_targetPath, backupPath);
                        }
                    }
                    File.Move(tempFile, _targetPath);
                }

                StatusLabel.Text = "Launching TruckStudio...";
                await System.Threading.Tasks.Task.Delay(500);

                // The target path is launched in both branches, so a zip must contain a file at
                // that path.
                Process.Start(_targetPath);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to update: {ex.Message}", "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        private void ExtractZipAndOverwrite(string zipPath, string extractPath)
        {
            // An empty folder means the current directory. The trailing separator stops the prefix
            // check below from accepting a sibling such as C:\Apps\TS2 for base C:\Apps\TS.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(extractPath) ? "." : extractPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Directory entries have an empty Name. Their folders are created on demand
                    // from the file paths.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // Skip directory entries

                    // GetFullPath resolves "..", so an entry like "../x.dll" lands outside the
                    // base and throws. That aborts the whole update, and files already extracted
                    // stay in place.
                    string destinationPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                    if (!destinationPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"Archive entry '{entry.FullName}' lies outside the install folder.");
                    }
                    
                    string directory = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // Uses the same delete-or-rename-to-.bak fallback as the single-executable
                    // branch.
                    if (File.Exists(destinationPath))
                    {
                        try { File.Delete(destinationPath); }
                        catch {
                            // File is locked; rename it to .bak so the extract can overwrite it.
                            string backupPath = destinationPath + ".bak";
                            if (File.Exists(backupPath)) File.Delete(backupPath);
                            File.Move(destinationPath, backupPath);
                        }
                    }

                    entry.ExtractToFile(destinationPath, true);
                }
            }
        }

        /// <summary>
        /// Index 0 is the program's own path. Each flag takes the following argument as its value.
        /// A flag with no following value or an unknown argument is skipped, and a repeated flag
        /// keeps its last value.
        /// </summary>
        private void ParseArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].Equals("/url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    _downloadUrl = args[i + 1];
                    i++;
                }
                else if (args[i].Equals("/target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    _targetPath = args[i + 1];
                    i++;
                }
                else if (args[i].Equals("/pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // A failed parse leaves the pid at 0.
                    int.TryParse(args[i + 1], out _parentPid);
                    i++;
                }
            }
        }
    }
}
