/*
 * WPF dialog shown after a successful visible install; on OK it optionally starts the installed
 * plugin and closes.
 */
using System;
using System.Windows;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.CommonUtils;
using CSharpUtils.Globals;
using System.Diagnostics;
using System.IO;

namespace CustomerPlugin.Views
{   
    public partial class SuccessfullInstallationUI : Window
    {
        /// <summary>
        /// Static, so every instance shares the logger passed to the most recent constructor.
        /// </summary>
        private static ILogger logger;
        public SuccessfullInstallationUI(ILogger logIns = null)
        {
            InitializeComponent();
            logger = logIns;
        }

        /// <summary>
        /// IsChecked is a nullable bool, so only an explicit check starts the plugin. The path is
        /// built the same way as in Program's success check. If Process.Start throws, Close is
        /// skipped, so the window stays open, and the error is recorded in CErrorHandler.
        /// </summary>
        private void OkButtonAction(object sender, RoutedEventArgs e)
        {
            try
            {
                string exePath = Path.Combine(Utils.GetLocalAppDataPath(logger), "EvdezaMeeting\\CustomerPlugin", Globals.CX_PLUGIN_EXE_NAME);
                if(OpenAppCheckBox.IsChecked == true && !string.IsNullOrEmpty(exePath))
                {
                    logger?.Info($"Closing the windows and Starting customer plugin: {exePath}");
                    Process.Start(exePath);
                }
                this.Close();
            }
            catch(Exception exc)
            {
                logger?.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }
    }
}
