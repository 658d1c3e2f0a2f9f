/*
 * Starts the application behind a splash screen. The startup context shows the splash and checks
 * for an update, then either hands off to an installer and exits, or builds the main form hidden
 * while that form reports progress to the splash. The main form calls back when its own startup is
 * done. When the splash then signals completion, the context reveals the main form, closes the
 * splash and queues the initial project dialog. The startupClosed flag stops that hand-over from
 * running twice. The message loop ends when the main form closes, or when the splash closes before
 * any main form exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The loop runs on a custom context instead of a single form, so the splash and the
            // hidden main form can both exist before one of them becomes the main window.
            Application.Run(new StartupApplicationContext());
        }

        private class StartupApplicationContext : ApplicationContext
        {
            private readonly SplashForm splashForm;
            private Form1 mainForm;
            private bool startupClosed;

            public StartupApplicationContext()
            {
                splashForm = new SplashForm(2200);
                splashForm.SplashCompleted += SplashForm_SplashCompleted;
                splashForm.Shown += SplashForm_Shown;
                // MainForm stays null until the update check has finished, so closing the splash
                // early ends the program. Once MainForm is set, closing the splash leaves the loop
                // running.
                splashForm.FormClosed += delegate
                {
                    if (MainForm == null)
                    {
                        ExitThread();
                    }
                };
                splashForm.Show();
            }

            private async void SplashForm_Shown(object sender, EventArgs e)
            {
                // Unhooking first makes the update check and the main-form creation run only once.
                splashForm.Shown -= SplashForm_Shown;
                splashForm.SetProgress(8, "正在启动主程序...");
                splashForm.SetProgress(12, "正在检查更新...");

                try
                {
                    // The manifest URL comes from UPDATE_MANIFEST_URL when it is set. Any
                    // exception from the check or the download is swallowed below, and startup
                    // carries on with the current version.
                    var update = await AutoUpdateManager.CheckForUpdateAsync(Environment.GetEnvironmentVariable("UPDATE_MANIFEST_URL") ?? "http://server.example:9210/APP/update.json");
                    if (update.HasUpdate && update.Manifest != null)
                    {
                        splashForm.SetProgress(16, "发现新版本 " + update.Manifest.Version + "，正在下载更新...");
                        // A true result means an installer was started and handed this process id
                        // and executable name. The program then closes itself, setting
                        // startupClosed first so that a later completion callback does nothing.
                        if (await AutoUpdateManager.DownloadAndInstallAsync(
                            update.Manifest,
                            Application.StartupPath,
                            Path.GetFileName(Application.ExecutablePath),
                            Process.GetCurrentProcess().Id,
                            UpdateSplashProgress))
                        {
                            splashForm.SetProgress(100, "更新程序已启动");
                            startupClosed = true;
                            splashForm.Close();
                            ExitThread();
                            return;
                        }
                    }
                }
                catch
                {
                }

                // Form1 receives the progress and completion callbacks. It is shown fully
                // transparent, kept out of the taskbar and disabled so that it can initialise
                // while the splash stays in front. Setting MainForm here also stops the splash's
                // FormClosed handler from ending the program.
                mainForm = new Form1(UpdateSplashProgress, OnStartupCompleted);
                mainForm.StartPosition = FormStartPosition.CenterScreen;
                mainForm.FormClosed += delegate
                {
                    ExitThread();
                };
                mainForm.Opacity = 0;
                mainForm.ShowInTaskbar = false;
                mainForm.Enabled = false;
                MainForm = mainForm;
                mainForm.Show();
            }

            /// <summary>
            /// Ignores calls that arrive after the splash has been closed and disposed.
            /// </summary>
            private void UpdateSplashProgress(int percent, string status)
            {
                if (splashForm.IsDisposed)
                {
                    return;
                }

                splashForm.SetProgress(percent, status);
            }

            private void OnStartupCompleted()
            {
                // Skips the work when startup was already handed over or the splash is gone, so a
                // late callback from Form1 has no effect.
                if (startupClosed || splashForm.IsDisposed)
                {
                    return;
                }

                splashForm.SetProgress(100, "Startup complete");
                splashForm.Complete();
            }

            /// <summary>
            /// Runs only once, because the flag blocks repeats and the handler unsubscribes itself.
            /// The main form is revealed before the splash closes, so there is no moment with no
            /// visible window.
            /// </summary>
            private void SplashForm_SplashCompleted(object sender, EventArgs e)
            {
                if (startupClosed)
                {
                    return;
                }

                startupClosed = true;
                splashForm.SplashCompleted -= SplashForm_SplashCompleted;
                if (mainForm != null && !mainForm.IsDisposed)
                {
                    mainForm.Opacity = 1;
                    mainForm.ShowInTaskbar = true;
                    mainForm.Enabled = true;
                    mainForm.Activate();
                }

                splashForm.Hide();
                splashForm.Close();

                if (mainForm != null && !mainForm.IsDisposed)
                {
                    // BeginInvoke posts the dialog to run after this handler returns and the
                    // splash is closed. The disposed check is repeated because the form may have
                    // been closed by the time the posted call runs.
                    mainForm.BeginInvoke(new Action(delegate
                    {
                        if (!mainForm.IsDisposed)
                        {
                            mainForm.ShowInitialProjectDialogIfNeeded();
                        }
                    }));
                }
            }
        }
    }
} 
