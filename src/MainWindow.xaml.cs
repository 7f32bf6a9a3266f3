/*
 * Hosts the web front end of a local backend inside a WebView2 control. InitializeApp starts the
 * bundled server executable and reads its standard output, first for a port line and then for a
 * ready line. It then points WebView2 at the loopback address on that port, and only after that
 * shows the window and closes the splash screen. A web-message handler lets page script open
 * native open, save and folder dialogs and receive the chosen path back as JSON, and every
 * download goes through a save dialog. To open a project file, its path is posted to the backend
 * and the page is reloaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Win32;

namespace dekupeo_desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// P/Invoke into the Desktop Window Manager; the return value is an HRESULT, where zero
        /// means success.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// The immersive dark mode attribute has id 19 on Windows 10 builds before 20H1 and id 20
        /// on later builds; EnableDarkMode tries 20 first.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        /// <summary>
        /// Relative to AppContext.BaseDirectory; InitializeApp combines the two and checks that the
        /// file exists.
        /// </summary>
        private const string BackendPath = "app.dist/Dekupeo Server.exe";
        private Process? _backendProcess;
        private string _serverUrl = "";
        private SplashScreen? _splash;
        /// <summary>
        /// Set by App before InitializeApp runs; the file is loaded once the page is ready and the
        /// property is then cleared.
        /// </summary>
        public string? PendingFileToOpen { get; set; }

        public MainWindow(SplashScreen? splash = null)
        {
            InitializeComponent();
            _splash = splash;
            this.Title = "Dekupeo";
            this.WindowState = WindowState.Maximized;
            // Runs before the window is shown; EnsureHandle in EnableDarkMode creates the native
            // handle early so the dark title bar applies from the first frame.
            EnableDarkMode();
        }

        private void EnableDarkMode()
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            int useDark = 1; // Always enforce dark mode
            // A non-zero HRESULT for id 20 is treated as an older build, so id 19 is tried; the
            // result of that second call is ignored.
            if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useDark, sizeof(int));
            }
        }

        /// <summary>
        /// Async void with its own catch, because App cannot await it. The order is fixed: check
        /// the executable, start the backend and get its port, set up WebView2 and navigate, wait,
        /// then show the window. Each failure stops the sequence and shows the error panel.
        /// </summary>
        public async void InitializeApp()
        {
            try
            {
                // Give the splash screen a moment to be seen
                await Task.Delay(100);
                UpdateStatus("Checking backend services...");

                string baseDirectory = AppContext.BaseDirectory;
                string fullBackendPath = Path.Combine(baseDirectory, BackendPath);

                if (!File.Exists(fullBackendPath))
                {
                    ShowError($"Backend executable not found at:\n{fullBackendPath}");
                    return;
                }

                UpdateStatus("Starting backend server...");
                // Returns either a port with an empty error, or 0 with a message that includes the
                // captured backend output.
                var (port, error) = await StartBackendAndGetPort(fullBackendPath);
                if (!string.IsNullOrEmpty(error))
                {
                    ShowError(error);
                    return;
                }

                _serverUrl = $"http://127.0.0.1:{port}/";

                UpdateStatus("Initializing UI Engine...");
                try
                {
                    // Determine base WebView2 user data folder in LocalAppData
                    string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dekupeo", "webview2");

                    if (!Directory.Exists(userDataFolder))
                    {
                        Directory.CreateDirectory(userDataFolder);
                    }

                    // InvokeAsync with an async lambda yields an operation whose result is the
                    // lambda's Task; the double await waits for the whole setup, so its exceptions
                    // reach the catch below.
                    await await Dispatcher.InvokeAsync(async () =>
                    {
                        var webViewOptions = new CoreWebView2EnvironmentOptions
                        {
                            AdditionalBrowserArguments = "--disable-features=EnableWindowsGameInputDataFetcher"
                        };
                        // A null browser folder selects the installed WebView2 Runtime; if that
                        // runtime is missing, an exception is thrown and shown by the catch below.
                        var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, webViewOptions);
                        await webView.EnsureCoreWebView2Async(env);

                        // Turns off password and autofill prompts, the default right-click menu,
                        // browser shortcut keys and the link status bar.
                        webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                        webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                        webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                        webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                        // Handles messages the page sends as JSON. A message is dropped if it
                        // cannot be parsed, has no type, or has a type outside
                        // _allowedMessageTypes. Exceptions are only written to debug output.
                        webView.CoreWebView2.WebMessageReceived += (sender, args) =>
                        {
                            string json = args.WebMessageAsJson;
                            try
                            {
                                using var doc = JsonDocument.Parse(json);
                                var root = doc.RootElement;
                                if (!root.TryGetProperty("type", out var typeElement)) return;
                                // If type is present but not a string or null, GetString throws
                                // and the catch below logs the error.
                                string messageType = typeElement.GetString() ?? "";

                                // Allowlist valid message types
                                if (!_allowedMessageTypes.Contains(messageType)) return;

                                if (messageType == "pick-file")
                                {
                                    // Parse purpose with default
                                    string purpose = root.TryGetProperty("purpose", out var purposeEl) ? (purposeEl.GetString() ?? "") : "";
                                    if (purpose != "save" && purpose != "load")
                                    {
                                        return; // Invalid purpose, ignore silently
                                    }

                                    // Parse title with default and length limit
                                    string title = root.TryGetProperty("title", out var titleEl) ? (titleEl.GetString() ?? "Select Project File") : "Select Project File";
                                    // Caps the dialog caption; a 250-character title keeps only
                                    // its first 200 characters.
                                    if (title.Length > 200) title = title.Substring(0, 200);

                                    // Stays null if the dialog is cancelled; a reply is still sent
                                    // with path null, so the page learns that the user cancelled.
                                    string? selectedPath = null;
                                    if (purpose == "load")
                                    {
                                        var openFileDialog = new OpenFileDialog
                                        {
                                            Title = title,
                                            Filter = "Dekupeo Project (*.dkp)|*.dkp|All Files (*.*)|*.*",
                                            DefaultExt = ".dkp"
                                        };
                                        if (openFileDialog.ShowDialog() == true) selectedPath = openFileDialog.FileName;
                                    }
                                    else // save
                                    {
                                        var saveFileDialog = new SaveFileDialog
                                        {
                                            Title = title,
                                            Filter = "Dekupeo Project (*.dkp)|*.dkp|All Files (*.*)|*.*",
                                            DefaultExt = ".dkp"
                                        };
                                        if (saveFileDialog.ShowDialog() == true) selectedPath = saveFileDialog.FileName;
                                    }

                                    // The reply looks like
                                    // {"type":"file-picked","purpose":"save","path":...}, with the
                                    // path serialized as null on cancel.
                                    string responseJson = JsonSerializer.Serialize(new { type = "file-picked", purpose = purpose, path = selectedPath });
                                    webView.CoreWebView2.PostWebMessageAsJson(responseJson);
                                }
                                else if (messageType == "pick-folder")
                                {
                                    // Parse title with default and length limit
                                    string title = root.TryGetProperty("title", out var titleEl) ? (titleEl.GetString() ?? "Select Folder") : "Select Folder";
                                    if (title.Length > 200) title = title.Substring(0, 200);
                                    // WinForms folder browser; UseDescriptionForTitle shows the
                                    // title text in the dialog caption.
                                    var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                                    {
                                        Description = title,
                                        UseDescriptionForTitle = true
                                    };
                                    // Unlike the file picker, a cancelled folder pick sends no
                                    // reply at all.
                                    if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                    {
                                        string responseJson = JsonSerializer.Serialize(new { type = "folder-picked", path = folderDialog.SelectedPath });
                                        webView.CoreWebView2.PostWebMessageAsJson(responseJson);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine("Error processing WebMessage: " + ex.Message);
                            }
                        };

                        // Intercepts every download: setting Handled suppresses the default
                        // download UI, then the user either picks a target path or the download is
                        // cancelled.
                        webView.CoreWebView2.DownloadStarting += (sender, args) =>
                        {
                            args.Handled = true;
                            // The browser's proposed full path is reduced to its file name as the
                            // dialog's suggestion, or "downloaded_file" when no path was proposed.
                            string defaultPath = args.DownloadOperation.ResultFilePath;
                            if (string.IsNullOrEmpty(defaultPath))
                            {
                                defaultPath = "downloaded_file";
                            }
                            else
                            {
                                defaultPath = Path.GetFileName(defaultPath);
                            }

                            var saveDialog = new SaveFileDialog
                            {
                                FileName = defaultPath,
                                Title = "Save Downloaded File"
                            };

                            if (saveDialog.ShowDialog() == true)
                            {
                                // Assigning ResultFilePath redirects where the browser writes the
                                // file.
                                args.ResultFilePath = saveDialog.FileName;
                                args.Handled = true;
                            }
                            else
                            {
                                args.Cancel = true;
                            }
                        };

                        // Navigation happens only after both handlers are attached, so messages
                        // and downloads from the first page are handled.
                        webView.Source = new Uri(_serverUrl);
                    });
                }
                catch (Exception webviewEx)
                {
                    ShowError($"WebView2 initialization failed:\n{webviewEx.Message}\n\nPlease ensure WebView2 Runtime is installed from:\nhttps://developer.microsoft.com/en-us/microsoft-edge/webview2/");
                    return;
                }

                UpdateStatus("Loading content...");
                // Uses fixed delays rather than navigation events: the window appears about two
                // seconds after navigation has started.
                await Task.Delay(1500); // Give WebView2 a moment to load the page

                UpdateStatus("Ready.");
                await Task.Delay(500);

                // The main window becomes visible only now, after the backend is ready; the splash
                // screen closes right after.
                this.Opacity = 1;
                this.Show();
                _splash?.Close();

                // Hide loading panel now that WebView is ready
                loadingPanel.Visibility = Visibility.Collapsed;
                webView.Visibility = Visibility.Visible;

                // Transition Application shutdown mode from OnExplicitShutdown to OnMainWindowClose on the UI thread
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                    System.Windows.Application.Current.MainWindow = this;
                });

                // Loaded only after the backend and page are ready, then cleared so a later call
                // does not load it again.
                if (!string.IsNullOrEmpty(PendingFileToOpen))
                {
                    await LoadProjectFile(PendingFileToOpen);
                    PendingFileToOpen = null;
                }
            }
            catch (Exception ex)
            {
                ShowError($"An unexpected error occurred: {ex.Message}");
            }
        }

        /// <summary>
        /// Called from the pipe server through Dispatcher.Invoke. Restores a minimized window and
        /// brings it forward before the modal question; answering No leaves the current project
        /// untouched.
        /// </summary>
        public async void HandleIpcFileOpen(string filePath)
        {
            if (this.WindowState == WindowState.Minimized) this.WindowState = WindowState.Normal;
            this.Activate();
            this.Focus();

            var result = MessageBox.Show(
                $"Do you want to open the project \"{Path.GetFileName(filePath)}\"? Current unsaved work will be lost.",
                "Open Project",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                await LoadProjectFile(filePath);
            }
        }

        /// <summary>
        /// The backend does the actual loading. The path is sent as JSON to api/project/load; on a
        /// 2xx status the page reloads to show the new project, otherwise the response body is
        /// shown. Exceptions, such as an unreachable backend, also end in a message box.
        /// </summary>
        private async Task LoadProjectFile(string filePath)
        {
            try
            {
                using var client = new HttpClient();
                var content = new StringContent(JsonSerializer.Serialize(new { path = filePath }), System.Text.Encoding.UTF8, "application/json");
                var response = await client.PostAsync(_serverUrl + "api/project/load", content);
                if (response.IsSuccessStatusCode)
                {
                    // CoreWebView2 is null until EnsureCoreWebView2Async has finished; in that
                    // case the load still happens but no reload is run.
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        await webView.CoreWebView2.ExecuteScriptAsync("window.location.reload();");
                    }
                }
                else
                {
                    MessageBox.Show("Failed to load project: " + await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading project file: " + ex.Message);
            }
        }

        private void UpdateStatus(string message)
        {
            _splash?.UpdateStatus(message);
        }

        /// <summary>
        /// Two-phase handshake over the backend's standard output: first a line containing
        /// PORT:&lt;digits&gt; within 15 seconds, then a line containing READY within a further 100
        /// seconds. Returns (port, "") on success, or (0, message) with captured stdout and stderr.
        /// </summary>
        private async Task<(int port, string error)> StartBackendAndGetPort(string executablePath)
        {
            // Both sources are completed from the output handler with TrySetResult, so repeated
            // signals have no effect.
            var portTcs = new TaskCompletionSource<int>();
            var readyTcs = new TaskCompletionSource<bool>();
            // 0 means no port seen yet; the first valid match wins and later PORT lines are
            // ignored.
            int detectedPort = 0;

            _backendProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(executablePath)
                },
                EnableRaisingEvents = true
            };

            var errorOutput = new System.Text.StringBuilder();
            var debugOutput = new System.Text.StringBuilder();

            _backendProcess.OutputDataReceived += (s, e) =>
            {
                // Null data marks the end of the stream; empty lines are skipped as well.
                if (string.IsNullOrEmpty(e.Data)) return;
                debugOutput.AppendLine(e.Data);

                // Look for the port signal using Regex
                if (detectedPort == 0)
                {
                    // Matches anywhere in the line, so "Listening PORT:8123" gives 8123; a digit
                    // run too large for int fails TryParse and is skipped.
                    var match = Regex.Match(e.Data, @"PORT:(\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int port))
                    {
                        detectedPort = port;
                        portTcs.TrySetResult(port);
                    }
                }

                // Look for the ready signal
                if (e.Data.Contains("READY"))
                {
                    readyTcs.TrySetResult(true);
                }
            };

            _backendProcess.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    errorOutput.AppendLine(e.Data);
                }
            };

            _backendProcess.Start();
            // Asynchronous line reading can only begin after Start; each handler then runs once
            // per line.
            _backendProcess.BeginOutputReadLine();
            _backendProcess.BeginErrorReadLine();

            // Wait for the port discovery but also handle process exit
            var portTimeoutTask = Task.Delay(15000);
            var portCompleted = await Task.WhenAny(portTcs.Task, portTimeoutTask);

            if (portCompleted == portTimeoutTask)
            {
                var errors = errorOutput.ToString();
                string message = "Backend failed to report port within 15 seconds.\n\nBackend Output:\n" + debugOutput.ToString();
                if (!string.IsNullOrEmpty(errors))
                {
                    message += "\n\nBackend Errors:\n" + errors;
                }
                // The caller checks only the error string, so the 0 port is never used.
                return (0, message);
            }

            // Port detected, now wait for the ready signal
            var readyTimeoutTask = Task.Delay(100000);
            // A separate 100-second budget that starts after the port is found, so the worst case
            // before an error is about 115 seconds.
            var readyCompleted = await Task.WhenAny(readyTcs.Task, readyTimeoutTask);

            if (readyCompleted == readyTimeoutTask)
            {
                var errors = errorOutput.ToString();
                string message = "Backend reported port but failed to signal ready within 100 seconds.\nThe server may be performing a long database migration or encountered an error.\n\nBackend Output:\n" + debugOutput.ToString();
                if (!string.IsNullOrEmpty(errors))
                {
                    message += "\n\nBackend Errors:\n" + errors;
                }
                return (0, message);
            }

            return (detectedPort, "");
        }

        /// <summary>
        /// Can be called at any step: shows the window even if the splash screen is still up, and
        /// hides both the loading panel and the web view so only the error text remains.
        /// </summary>
        private void ShowError(string message)
        {
            this.Show();
            _splash?.Close();
            loadingPanel.Visibility = Visibility.Collapsed;
            webView.Visibility = Visibility.Collapsed;
            errorPanel.Visibility = Visibility.Visible;
            errorMessage.Text = message;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops the backend process first, then ends the application.
            _backendProcess?.Kill();
            System.Windows.Application.Current.Shutdown();
        }

        protected override void OnClosed(EventArgs e)
        {
            _backendProcess?.Kill();
            // Shuts down explicitly, because the shutdown mode may still be OnExplicitShutdown if
            // the window closes before startup finished.
            System.Windows.Application.Current.Shutdown();
            base.OnClosed(e);
        }

        /// <summary>
        /// Only these two types get past the message handler; any other type is ignored before its
        /// other fields are read.
        /// </summary>
        private static readonly HashSet<string> _allowedMessageTypes = new HashSet<string> { "pick-folder", "pick-file" };
    }
}
