/*
 * Starts the Windows Forms application, showing a splash screen on its own STA thread while the
 * main window is built and run on the main thread. Main waits until the splash is shown or has
 * failed, then creates MainForm and closes the splash once MainForm is shown. All splash updates
 * go through BeginInvoke, because the splash belongs to the other thread. An optional flag file
 * next to the executable turns on appending unhandled exceptions to a debug log. Exceptions thrown
 * while creating MainForm or out of its message loop are caught, logged and shown in an error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace CaltaNo.Universal.Bindings
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            // Installed before the splash thread makes the first control: Mono hands every await's
            // continuation to the thread that made it, and MainForm's must run on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            SimpleLog.Info("Program.Main entered");
            SimpleLog.Info("ApplicationConfiguration.Initialize complete");

            // Debug control file next to the executable.
            string appRoot = AppContext.BaseDirectory;
            string debugFlagPath = Path.Combine(appRoot, "JALLERIXDebugOn.txt");

            // Only the presence of the flag file matters; its contents are never read.
            if (File.Exists(debugFlagPath))
            {
                try
                {
                    string debugLogDir = Path.Combine(appRoot, "Logs");
                    Directory.CreateDirectory(debugLogDir);

                    string logFile = Path.Combine(debugLogDir, "bindings_debug.txt");

                    // Each handler wraps its write in its own try/catch so that a logging failure
                    // inside an exception handler does not raise a second exception.
                    AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                    {
                        try
                        {
                            File.AppendAllText(
                                logFile,
                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                                "  UNHANDLED: " + e.ExceptionObject + Environment.NewLine);
                        }
                        catch { }
                    };

                    // Must be attached before Application.Run. It receives exceptions from event
                    // handlers on the main form's message loop.
                    Application.ThreadException += (s, e) =>
                    {
                        try
                        {
                            File.AppendAllText(
                                logFile,
                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                                "  THREAD: " + e.Exception + Environment.NewLine);
                        }
                        catch { }
                    };

                    SimpleLog.Info("Debug logging enabled");
                }
                catch
                {
                }
            }
            else
            {
                Console.WriteLine("Debug logging disabled - JALLERIXDebugOn.txt not found");
            }

            SimpleLog.Info("Preparing splash screen");

            // Written by the splash thread and read here only after splashReady is set, which
            // orders the write before the read.
            SplashForm? splash = null;
            Exception? splashInitError = null;

            // Set by the splash's Shown handler or by the failure path; Main blocks on it until
            // one of them runs.
            using var splashReady = new ManualResetEventSlim(false);

            var splashThread = new Thread(() =>
            {
                try
                {
                    SimpleLog.Info("Splash thread starting");

                    splash = new SplashForm();
                    SimpleLog.Info("SplashForm created");

                    splash.Shown += (_, __) =>
                    {
                        SimpleLog.Info("Splash shown");
                        splashReady.Set();
                    };

                    Application.Run(splash);
                }
                catch (Exception ex)
                {
                    SimpleLog.Info("Splash thread failed: " + ex);
                    splashInitError = ex;
                    splashReady.Set();
                }
            })
            {
                // As a background thread, it does not keep the process alive once the main message
                // loop ends.
                IsBackground = true,
                Name = "SplashScreenThread"
            };

            // Windows Forms controls need an STA thread, and the apartment state has to be set
            // before Start.
            splashThread.SetApartmentState(ApartmentState.STA);
            SimpleLog.Info("Starting splash thread");
            splashThread.Start();

            SimpleLog.Info("Waiting for splash ready");
            splashReady.Wait();
            SimpleLog.Info("Splash ready wait complete");

            // Main returns without creating MainForm when the splash could not start.
            if (splashInitError != null)
            {
                SimpleLog.Info("Splash initialization error: " + splashInitError);

                MessageBox.Show(
                    "The splash screen could not start.\r\n\r\n" + splashInitError.Message,
                    "CaltaNo Universal Bindings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }

            try
            {
                SimpleLog.Info("Entering main startup try block");

                // BeginInvoke queues the work on the splash thread's message loop and returns
                // without waiting.
                if (splash != null && !splash.IsDisposed)
                {
                    splash.BeginInvoke(new Action(() =>
                    {
                        splash.SetStatus("Loading main window...");
                        splash.StartFakeProgress();
                    }));
                }

                SimpleLog.Info("Creating MainForm");
                // MainForm is built on the main thread while the splash keeps running on its own
                // thread.
                var mainForm = new MainForm();
                SimpleLog.Info("MainForm created");

                // Icon failures are only logged, and startup continues with the default icon.
                try
                {
                    SimpleLog.Info("Attempting icon extraction");

                    var exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                    if (exeIcon != null)
                    {
                        mainForm.Icon = exeIcon;

                        if (splash != null && !splash.IsDisposed)
                        {
                            splash.BeginInvoke(new Action(() =>
                            {
                                splash.Icon = exeIcon;
                            }));
                        }
                    }

                    SimpleLog.Info("Icon extraction section complete");
                }
                catch (Exception ex)
                {
                    SimpleLog.Info("Icon extraction failed: " + ex);
                }

                // Closing the splash is tied to MainForm.Shown, so the splash stays up until the
                // main window is on screen.
                mainForm.Shown += (_, __) =>
                {
                    SimpleLog.Info("MainForm shown");

                    if (splash != null && !splash.IsDisposed)
                    {
                        // BeginInvoke throws if the splash's handle is gone, for example if it
                        // closed after the IsDisposed check; that case is only logged.
                        try
                        {
                            splash.BeginInvoke(new Action(() =>
                            {
                                SimpleLog.Info("Closing splash from MainForm.Shown");
                                splash.SetStatus("Ready");
                                splash.CompleteAndClose();
                            }));
                        }
                        catch (Exception ex)
                        {
                            SimpleLog.Info("Splash close failed: " + ex);
                        }
                    }
                };

                SimpleLog.Info("Calling Application.Run(mainForm)");
                // Runs the main message loop on this thread until MainForm closes.
                Application.Run(mainForm);
                SimpleLog.Info("Application.Run(mainForm) returned");
            }
            catch (Exception ex)
            {
                SimpleLog.Info("Fatal startup exception: " + ex);

                if (splash != null && !splash.IsDisposed)
                {
                    try
                    {
                        // Close runs on the splash's own thread; any failure is ignored because
                        // the splash may already be gone.
                        splash.BeginInvoke(new Action(() => splash.Close()));
                    }
                    catch
                    {
                    }
                }

                MessageBox.Show(
                    "The application could not start.\r\n\r\n" + ex.Message,
                    "CaltaNo Universal Bindings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
