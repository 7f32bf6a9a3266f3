/*
 * Allows only one running instance by using a named system mutex. The first process shows the
 * splash screen, builds the main window and starts a background named-pipe server. Any later
 * launch sends its first command-line argument over that pipe and exits. The pipe server passes
 * each received path to the main window on its UI thread, so a file opened from a second launch
 * ends up in the window that is already running.
 */
using System;
using System.Windows;
using System.IO.Pipes;
using System.IO;
using System.Threading;

namespace dekupeo_desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field for the whole process; the first instance owns it from the moment
        /// it is created.
        /// </summary>
        private static Mutex? _mutex;
        /// <summary>
        /// The Global prefix puts the mutex in the machine-wide kernel namespace, so a second
        /// instance is detected even from another user session.
        /// </summary>
        private const string MutexName = @"Global\Dekupeo-SingleInstance-Mutex";
        private const string PipeName = "Dekupeo-SingleInstance-Pipe";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Because initial ownership is requested, createdNew is true only for the process that
            // actually created the mutex.
            _mutex = new Mutex(true, MutexName, out bool createdNew);

            if (!createdNew)
            {
                // Instance already running. Send arguments and exit.
                SendArgsToRunningInstance(e.Args);
                Application.Current.Shutdown();
            }
            else
            {
                try
                {
                    base.OnStartup(e);
                    // Explicit shutdown keeps the app alive while the splash screen is the only
                    // window; MainWindow.InitializeApp switches to OnMainWindowClose once the main
                    // window is shown.
                    this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    var splash = new SplashScreen();
                    splash.Show();
                    var mainWindow = new MainWindow(splash);
                    if (e.Args.Length > 0)
                    {
                        mainWindow.PendingFileToOpen = e.Args[0];
                    }

                    // Start named pipe server to listen for new instances
                    StartIpcServer(mainWindow);

                    this.MainWindow = mainWindow;
                    // InitializeApp is async void, so this call returns at its first await and any
                    // later failure is handled inside it, not by the catch below.
                    mainWindow.InitializeApp();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Startup Error: " + ex.Message + "\n" + ex.StackTrace);
                    Application.Current.Shutdown(1);
                }
            }
        }

        private void SendArgsToRunningInstance(string[] args)
        {
            // A second launch without arguments sends nothing and simply exits.
            if (args.Length == 0) return;

            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits at most 1000 ms for the server; a timeout throws, the exception is
                    // swallowed below, and the argument is dropped.
                    client.Connect(1000); // 1 second timeout
                    using (var writer = new StreamWriter(client))
                    {
                        writer.WriteLine(args[0]);
                        writer.Flush();
                    }
                }
            }
            catch (Exception)
            {
                // Running instance might be closing or pipe client could not connect.
            }
        }

        private void StartIpcServer(MainWindow mainWindow)
        {
            // Each loop pass creates a server that accepts one connection, reads one line and is
            // then disposed, so clients are served one at a time.
            Thread serverThread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In))
                        {
                            server.WaitForConnection();
                            using (var reader = new StreamReader(server))
                            {
                                string? filePath = reader.ReadLine();
                                if (!string.IsNullOrEmpty(filePath))
                                {
                                    // Invoke blocks this thread until HandleIpcFileOpen returns on
                                    // the UI thread, which includes waiting on its modal
                                    // confirmation box.
                                    mainWindow.Dispatcher.Invoke(() =>
                                    {
                                        mainWindow.HandleIpcFileOpen(filePath);
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Pauses after a failure so that a repeating error does not spin the loop.
                        Thread.Sleep(1000);
                    }
                }
            });
            serverThread.IsBackground = true;
            serverThread.Start();
        }
    }
}
