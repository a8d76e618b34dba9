/*
 * Runs the install steps on a BackgroundWorker while this form shows a status label and a progress
 * bar, then closes itself when the work ends. The constructor starts the worker at once. DoWork
 * calls the CXPluginInstallApp steps in a fixed order, each only after the previous one succeeds,
 * and reports a percentage and text that ProgressChanged copies onto the controls. Failures are
 * not returned to the caller but written into the shared CErrorHandler instance, which Program
 * reads after the message loop ends. A user close is confirmed first and recorded with code 1223,
 * while the completion handler sets AppSelfCloseRequested so its own Close skips that prompt.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using CSharpUtils.CSLogger;
using CSharpUtils.Globals;
using CSharpUtils.ErrorHandler;
using CustomerPlugin.Source;

namespace CustomerPlugin
{
    public partial class AppInitForm : Form
    {
        /// <summary>
        /// Worker created by SpawnBackgroundWorker and kept so FormClosing can check IsBusy and
        /// request cancellation.
        /// </summary>
        BackgroundWorker install_bgworker;
        /// <summary>
        /// Install steps object, created on the worker thread inside DoWork rather than in the
        /// constructor.
        /// </summary>
        CXPluginInstallApp App;
        /// <summary>
        /// Same object as install_bgworker, taken from DoWork's sender.
        /// </summary>
        BackgroundWorker worker;
        /// <summary>
        /// Static, so every instance uses the logger passed to the most recent constructor; when it
        /// is null, the ?. calls skip logging.
        /// </summary>
        private static ILogger logger;
        
        /// <summary>
        /// The worker starts before the form is shown. Errors here are logged and recorded in
        /// CErrorHandler rather than thrown, so Program still gets a form object back.
        /// </summary>
        public AppInitForm(ILogger logIns = null)
        {
            try
            {
                InitializeComponent();

                logger = logIns;

                // Start the background task
                SpawnBackgroundWorker();
            }
            catch (Exception exc) 
            { 
                logger?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            } 
        }

        // App Exit Flags
        private bool _appSelfCloseRequested;
        /// <summary>
        /// Setting true raises SelfCloseRequestedEvent on each set, while setting false only stores
        /// the flag. FormClosing reads the backing field to skip its confirmation prompt.
        /// </summary>
        public bool AppSelfCloseRequested
        {
            get { return _appSelfCloseRequested; }
            set
            {
                _appSelfCloseRequested = value;
                if (_appSelfCloseRequested)
                {
                    logger?.Info("app close requested");
                    SelfCloseRequestedEvent?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler SelfCloseRequestedEvent;

        private void SpawnBackgroundWorker()
        {
            try
            {
                logger?.Debug("Starting Background task for installation");

                install_bgworker = new BackgroundWorker();

                if (install_bgworker != null)
                {
                    install_bgworker.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
                    // Progress reporting and cancellation must be enabled before RunWorkerAsync,
                    // otherwise ReportProgress and CancelAsync throw InvalidOperationException.
                    install_bgworker.WorkerReportsProgress = true;
                    install_bgworker.ProgressChanged += new ProgressChangedEventHandler(Worker_ProgressChanged);
                    install_bgworker.WorkerSupportsCancellation = true;
                    install_bgworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);
                    // The worker is created here on the UI thread after InitializeComponent, so
                    // its ProgressChanged and RunWorkerCompleted handlers are raised on the UI
                    // thread and can set the controls directly. The form is passed as the
                    // argument, but DoWork does not read e.Argument.
                    install_bgworker.RunWorkerAsync(this);
                }
                else
                {
                    logger?.Error("Failed to spawn background worker.");
                }
            }
            catch (Exception exc)
            {   
                logger?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }   
        }

        /// <summary>
        /// Runs on a pool thread. The steps are config at 15 and 30 percent, download at 50,
        /// registry and shortcut at 75, and the scheduled task at 90, followed by removal of old
        /// installer entries. A failed step stops the chain and falls through to the cancel check.
        /// Exceptions are caught here, so they never reach RunWorkerCompleted as e.Error.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                logger?.Debug("Background worker started.");

                worker = sender as BackgroundWorker;
                // The designer's initial status text stays on screen for these two seconds before
                // the first report.
                System.Threading.Thread.Sleep(2000);
                if (worker == null)
                {
                    logger?.Info("Cannot create background instance");
                    return;
                }

                // ReportProgress only queues the text and percentage for Worker_ProgressChanged,
                // so the window can lag behind the step that runs next.
                worker.ReportProgress(15, Strings.STR4);
                App = new CXPluginInstallApp(logger);
                worker.ReportProgress(30, Strings.STR5);
                // A failure here is only logged; unlike the later steps, no error code is recorded
                // at this point.
                if (!App.InitAppConfig())
                {
                    logger?.Error("Failed to initialize app configurations.");
                }
                else
                {
                    worker.ReportProgress(50, Strings.STR6);
                    if (!App.DownloadComponents())
                    {
                        logger?.Error("Failed to download components.");
                        CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.CUSTOM_ERROR, "APP", "Failed to download components.", 1224);
                    }
                    else
                    {
                        worker.ReportProgress(75, Strings.STR7);
                        // Short-circuit: if UpdateRegConfig fails, CreateDesktopShortCut is not
                        // called, and both failures share one message and code 1224.
                        if (!App.UpdateRegConfig() || !App.CreateDesktopShortCut())
                        {
                            logger?.Error("Failed to update registry and create desktop shortcut.");
                            CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.CUSTOM_ERROR, "APP", "Failed to update registry and create desktop shortcut.", 1224);
                        }
                        else
                        {
                            worker.ReportProgress(90, Strings.STR8);
                            if (!App.CreateSchedulerTask())
                            {
                                logger?.Error("Failed to create scheduler.");
                                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.CUSTOM_ERROR, "APP", "Failed to create scheduler.", 1224);
                            }
                            else
                            {
                                // Runs only after every earlier step succeeded; its result is not
                                // checked.
                                App.DeleteOldInstallerEntries();
                            }
                        }
                    }
                }

                // Read only once, after the chain has finished or stopped, so a cancel request
                // from FormClosing does not interrupt a step that is running. Setting e.Cancel
                // makes RunWorkerCompleted see Cancelled.
                if (worker.CancellationPending)
                {
                    logger?.Info("Background worker cancelled.");

                    e.Cancel = true;
                }
            }
            catch (Exception exc)
            {
                logger?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call. The values sent are 15 to 90, inside
        /// the bar's default range of 0 to 100. A value outside that range would throw and be
        /// caught here.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                StatusLabel.Text = e.UserState.ToString();
                SetupProgressBar.Value = e.ProgressPercentage;
            }
            catch (Exception exc)
            {
                logger?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        /// <summary>
        /// Failed steps return normally and exceptions are caught inside DoWork, so e.Error stays
        /// null and the success text is shown unless a cancel was flagged; the real outcome is read
        /// later from CErrorHandler. In every case the flag is set before Close, so FormClosing
        /// skips its prompt, and in silent mode the flag's event ends the message loop.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null || e.Cancelled)
                {
                    logger?.Info("Background worker cancelled or failed.");
                }
                else
                {
                    StatusLabel.Text = "Installed successfully.";
                    SetupProgressBar.Value = 100;
                }

                logger?.Debug("Background worker completed.");

                AppSelfCloseRequested = true;
                Close();
            }
            catch (Exception exc)
            {   
                logger?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }   
        }

        /// <summary>
        /// Closes without asking when the completion handler has set the flag. Otherwise the user
        /// is asked: No cancels the close. Yes records code 1223, which Program treats as a user
        /// cancel with no failure box, asks a busy worker to cancel, and lets the form close.
        /// </summary>
        private void AppInitForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                if (_appSelfCloseRequested)
                {
                    logger?.Info("FormClosing : App self close requested. so closing the form.");
                    return;
                }

                DialogResult dialogResult = MessageBox.Show(Strings.STR1, "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                logger?.Info("FormClosing : " + dialogResult.ToString());
                if (dialogResult == DialogResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    logger?.Info("The operation was canceled by the user.");
                    CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.CUSTOM_ERROR, "APP", "The operation was canceled by the user.", 1223);
                    if (install_bgworker != null && install_bgworker.IsBusy)
                    {
                        logger?.Info("FormClosing : Canceling background worker...");
                        install_bgworker.CancelAsync();
                    }
                }
            }
            catch (Exception exc)
            {
                logger?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the form, on the finalizer thread; it
        /// disposes the worker and drops the reference to the install object.
        /// </summary>
        ~AppInitForm()
        {
            logger?.Debug("AppInitForm destruction");

            if (install_bgworker != null) 
            { 
                install_bgworker.Dispose(); 
            }
            if (App != null)
            {
                App = null;
            }
        }
    }
}
