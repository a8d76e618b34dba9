/*
 * Entry point that checks the executable's signature, reads the silent switch and takes a named
 * mutex so that only one installer runs. On a 64-bit OS it then runs AppInitForm either visibly or
 * hidden. After the message loop ends, it reads the code and message left in the CErrorHandler
 * singleton, logs them, shows the matching outcome unless silent, and releases the mutex. If the
 * signature check fails, none of these steps run and the process only logs its exit.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using CustomerPlugin.Source;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.CommonUtils;
using CSharpUtils.Globals;
using Microsoft.Win32.TaskScheduler;
using System.Security.Cryptography;
using CustomerPlugin.Views;
using System.Reflection;
using System.IO;

namespace CustomerPlugin
{
    static class Program
    {
        /// <summary>
        /// Held from AcquireOneAppMutex until the end of Main; its name is what a second installer
        /// process collides on.
        /// </summary>
        private static Mutex one_app_mutex = null;
        private static bool one_app_mutex_created = false;
        public static string logFileDirectoryPath = "";
        /// <summary>
        /// Set by ProcessCommandLineArguments and read when choosing how to run the form and
        /// whether to show the final dialogs.
        /// </summary>
        private static bool isSilentInstallation = false;
        public static int ErrorCode { get; private set; }

        /// <summary>
        /// Created at type initialization, so it exists before InitLogger gives it a file name.
        /// </summary>
        public static ILogger log = new Logger();

        /// <summary>
        /// A single-threaded apartment is required for the WinForms message boxes and the WPF
        /// success window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            InitLogger();
            log?.Trace("Initializing the application - args: " + string.Join(", ", args));
            if(SignatureUtils.CheckSubjectNameOfSignature(Assembly.GetExecutingAssembly().Location, log))
            {
                // Arguments are parsed before the mutex is taken, but the mutex warning box is
                // shown in either mode.
                ProcessCommandLineArguments(args);
                AcquireOneAppMutex();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // On a 32-bit OS no form is created, and code 1224 with STR13 goes through the
                // same reporting path below.
                if(Environment.Is64BitOperatingSystem == false)
                {
                    CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.CUSTOM_ERROR, "APP", Strings.STR13, 1224);
                }
                else
                {
                    AppInitForm appInitForm = new AppInitForm(log);
                    if (appInitForm != null)
                    {
                        // Silent mode runs the loop without a main form, so the loop does not end
                        // on its own. The SelfCloseRequestedEvent subscription calls
                        // Application.Exit once the completion handler sets the flag.
                        if (isSilentInstallation)
                        {
                            appInitForm.Load += (sender, e) => appInitForm.Hide();
                            appInitForm.SelfCloseRequestedEvent += (sender, e) => Application.Exit();
                            Application.Run();
                        }
                        else
                        {
                            // In normal mode the loop ends when the form closes, either after the
                            // worker finishes or after the user confirms the cancel.
                            Application.Run(appInitForm);
                        }
                    }
                }

                log?.Info($"[{CErrorHandler.GetErrorCodeHandlerInstance().GetType().ToString()}] ({CErrorHandler.GetErrorCodeHandlerInstance().GetErrorClass()}): {CErrorHandler.GetErrorCodeHandlerInstance().GetErrorMsg()} - error:{CErrorHandler.GetErrorCodeHandlerInstance().GetErrorCode().ToString()}");
                // The success window is opened with ShowDialog, which blocks, so the mutex is
                // released only after the user dismisses it.
                ShowStatusMsgAfterInstallation(CErrorHandler.GetErrorCodeHandlerInstance().GetErrorCode(), CErrorHandler.GetErrorCodeHandlerInstance().GetErrorMsg());
                ReleaseOneAppMutex();
            }

            log?.Trace("Exiting the application");
        }

        /// <summary>
        /// The switch may appear in any position and matching ignores case, so {"setup", "/S"}
        /// turns silent mode on. Other arguments are ignored, and an empty array leaves silent mode
        /// off.
        /// </summary>
        public static void ProcessCommandLineArguments(string[] args_array)
        {
            try
            {
                if (args_array.Length != 0)
                {
                    for (int i = 0; i < args_array.Length; i++)
                    {
                        if (args_array[i].Equals("/s", StringComparison.OrdinalIgnoreCase) || args_array[i].Equals("/silent", StringComparison.OrdinalIgnoreCase))
                        {
                            isSilentInstallation = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                log?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
            }
        }

        private static void InitLogger()
        {
            try
            {
                // Logs go to a fixed subfolder of the local application data folder. A failure
                // here is recorded in CErrorHandler and can later be reported as an installation
                // failure.
                logFileDirectoryPath = System.IO.Path.Combine(Utils.GetLocalAppDataPath(log), @"EvdezaMeeting\log");
                log?.SetFileName("CXPluginExeInstaller", Program.logFileDirectoryPath, true);
            }
            catch (Exception exc)
            {
                log?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        /// <summary>
        /// initiallyOwned true means the process that creates the mutex also owns it. If the name
        /// already exists, the user is warned and the process ends with exit code 0 before any form
        /// is made.
        /// </summary>
        private static bool AcquireOneAppMutex()
        {
            bool ret = false;
            try
            {
                one_app_mutex = new Mutex(true, "ZACXPluginInstaller", out one_app_mutex_created);
                if (!one_app_mutex_created)
                {
                    MessageBox.Show(Strings.STR3, "Evdeza Assist", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    ReleaseOneAppMutex();
                    Environment.Exit(0);
                }
                else ret = true;
            }
            catch (Exception exc)
            {
                log?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
            return ret;
        }

        private static void ReleaseOneAppMutex()
        {
            try
            {
                // WaitOne with a zero timeout does not block. ReleaseMutex is called only when the
                // wait succeeds, because releasing a mutex the thread does not own throws. The wait
                // adds to the ownership taken at creation, so a created mutex is released twice.
                if (one_app_mutex != null && one_app_mutex.WaitOne(0, false))
                {
                    one_app_mutex.ReleaseMutex();
                    if (one_app_mutex_created)
                    {
                        one_app_mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception exc)
            {
                log?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        /// <summary>
        /// In silent mode it returns without showing anything. Code 0 with the plugin exe on disk
        /// opens the success window, and 1223 only logs. Anything else, including 0 with the exe
        /// missing, shows an error box. For example, code 1224 with "Failed to download
        /// components." shows that text, while an empty message falls back to the generic text.
        /// </summary>
        private static void ShowStatusMsgAfterInstallation(int errCode, string errStr)
        {
            try
            {
                if(isSilentInstallation)
                    return;
                
                string exePath = Path.Combine(Utils.GetLocalAppDataPath(log), @"EvdezaMeeting\CustomerPlugin", Globals.CX_PLUGIN_EXE_NAME);
                if (errCode == 0 && File.Exists(exePath))
                {
                    var successfullInstallationUI = new SuccessfullInstallationUI(log);
                    successfullInstallationUI?.ShowDialog();
                }
                else if (errCode == 1223)
                {
                    log?.Info("User cancelled the installation");
                }
                else 
                {
                    string errMsg = $"Installation Failed, Kindly contact your technician for further assistance.";
                    if(!string.IsNullOrEmpty(errStr)) errMsg = $"Installation Failed due to the following:\n\n{errStr}";
                    MessageBox.Show(errMsg, "Evdeza Assist", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception exc)
            {
                log?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
            }
        }
    }
}
