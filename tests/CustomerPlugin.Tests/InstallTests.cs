/*
 * Integration tests for the customer plugin installer, run against the TestEnvironment fixture's
 * local update server, registry root, desktop folder and task folder. Each test starts from a
 * deleted install folder and a cleared error code. It then runs one install step of
 * CXPluginInstallApp, or the whole AppInitForm window, and checks files, registry values, the
 * shortcut's bytes or the recorded task. Failure tests point the service at an unused port or
 * change the reply's checksum, then check that nothing was installed and which error was recorded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CSharpUtils.ConfHandler;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;
using CSharpUtils.JsonResponses;
using CSharpUtils.RegUtils;
using CSharpUtils.CommonUtils;
using CSharpUtils.WebUtils;
using CustomerPlugin.Source;
using Xunit;

namespace CustomerPlugin.Tests
{
    [Collection("install")]
    public class InstallTests
    {
        private readonly TestEnvironment env;
        /// <summary>
        /// Static, so the SID is read once for the class. The uninstall and info keys sit under
        /// that SID in TestEnvironment.UserRoot.
        /// </summary>
        private static readonly string UninstallKey = Utils.GetCurrentSID() + @"\" + Globals.CXP_UNINSTALL_EXE;
        private static readonly string ExePath = Path.Combine(TestEnvironment.InstallPath, Globals.CX_PLUGIN_EXE_NAME);

        /// <summary>
        /// xUnit creates a new instance for each test, so this setup runs before every test. env is
        /// the install collection's fixture, since the class declares no class fixture.
        /// </summary>
        public InstallTests(TestEnvironment env)
        {
            this.env = env;
            TestEnvironment.PointServiceAt(env.ServerUrl);
            TestEnvironment.ResetError();
            // Removes the previous test's install, so the File.Exists checks see only this test's
            // result.
            Utils.DeleteFiles(TestEnvironment.InstallPath);
        }

        private static CXPluginInstallApp NewInstall()
        {
            var app = new CXPluginInstallApp(new RecordingLogger());
            // Every later step needs this configuration, so a failure here fails the test at its
            // cause.
            Assert.True(app.InitAppConfig());
            return app;
        }

        //runs the progress window as Program.Main does and returns each reported step with the label text it set
        private static List<string> RunForm(out string finalStatus)
        {
            var steps = new List<string>();
            string status = null;
            TestEnvironment.RunOnUiThread(() =>
            {
                var form = new AppInitForm(new RecordingLogger());
                // The worker, the status label and the progress bar are private fields of the
                // form, reached by reflection through their field names.
                var worker = (BackgroundWorker)typeof(AppInitForm).GetField("install_bgworker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var label = (Label)typeof(AppInitForm).GetField("StatusLabel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var bar = (ProgressBar)typeof(AppInitForm).GetField("SetupProgressBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // Subscribed after the form's constructor, so it runs after any handler the form
                // added there and reads the bar and label as each step left them.
                worker.ProgressChanged += (s, e) => steps.Add($"{bar.Value} {label.Text}");
                form.FormClosed += (s, e) => status = $"{bar.Value} {label.Text}";
                // Blocks until the form closes, so the test relies on the form closing itself once
                // the install ends or fails.
                Application.Run(form);
            });
            finalStatus = status;
            return steps;
        }

        [Fact]
        public void ProgressWindowRunsAllStepsInOrder()
        {
            List<string> steps = RunForm(out string finalStatus);

            // Five progress reports at 15, 30, 50, 75 and 90 percent, then 100 with the success
            // text when the form closes.
            Assert.Equal(new[] { "15 " + Strings.STR4, "30 " + Strings.STR5, "50 " + Strings.STR6, "75 " + Strings.STR7, "90 " + Strings.STR8 }, steps);
            Assert.Equal("100 Installed successfully.", finalStatus);
            Assert.Equal(0, CErrorHandler.GetErrorCodeHandlerInstance().GetErrorCode());
            Assert.True(File.Exists(ExePath));
        }

        [Fact]
        public void ProgressWindowStopsAtFailedDownload()
        {
            // Nothing listens on a free port, so every request to the service fails to connect.
            TestEnvironment.PointServiceAt("http://127.0.0.1:" + TestEnvironment.FreePort());

            List<string> steps = RunForm(out _);

            // The 50 percent step is the last report, so no step after the failing download
            // reported progress.
            Assert.Equal("50 " + Strings.STR6, steps.Last());
            Assert.Equal(1224, CErrorHandler.GetErrorCodeHandlerInstance().GetErrorCode());
            Assert.Equal("Failed to download components.", CErrorHandler.GetErrorCodeHandlerInstance().GetErrorMsg());
        }

        [Fact]
        public void InitAppConfigRefusesWhenMsiInstallExists()
        {
            // The MSI install's registry key makes InitAppConfig refuse. The finally block deletes
            // the key even when an assertion fails, so the closing check and later tests run
            // without it.
            CRegUtils.RegCreateKey(HKMODE.HKLM, Globals.CXP_INFO_MSI, "Version", "1");
            try
            {
                Assert.False(new CXPluginInstallApp().InitAppConfig());
                Assert.Equal(1224, CErrorHandler.GetErrorCodeHandlerInstance().GetErrorCode());
            }
            finally
            {
                CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, Globals.CXP_INFO_MSI);
            }
            Assert.True(new CXPluginInstallApp().InitAppConfig());
        }

        [Fact]
        public void DownloadExtractsPluginFromUpdateService()
        {
            Assert.True(NewInstall().DownloadComponents());

            // The extracted plugin executable must start with the MZ bytes of a Windows
            // executable.
            Assert.StartsWith("MZ", File.ReadAllText(ExePath));
        }

        [Fact]
        public void DownloadFailsWhenServiceIsDown()
        {
            TestEnvironment.PointServiceAt("http://127.0.0.1:" + TestEnvironment.FreePort());

            Assert.False(NewInstall().DownloadComponents());
            Assert.False(File.Exists(ExePath));
        }

        [Fact]
        public void DownloadRejectsChecksumMismatch()
        {
            Assert.True(CWebUtils.FetchCheckUpdateDetailsForCustomerPlugin(env.ServerUrl, new Dictionary<string, string> { { "os", "windows" } }, out CheckUpdateRootObject reply));
            // Replaced with a value the test expects not to match the downloaded zip's hash.
            reply.Checksum = new string('0', 64);
            // The constructor deleted the install folder, and the download does not create it.
            Directory.CreateDirectory(TestEnvironment.InstallPath);

            Assert.False(CWebUtils.ParseAndDownloadComponentFromCheckUpdateRes(reply, Globals.CXP_ZIP_FILENAME, TestEnvironment.InstallPath));
            Assert.False(File.Exists(ExePath));
        }

        [Fact]
        public void CheckUpdateFailsOnErrorReply()
        {
            // The server's reply for os=linux is one the fetch rejects, and the out value must
            // come back as null.
            Assert.False(CWebUtils.FetchCheckUpdateDetailsForCustomerPlugin(env.ServerUrl, new Dictionary<string, string> { { "os", "linux" } }, out CheckUpdateRootObject reply));
            Assert.Null(reply);
        }

        [Fact]
        public void ServiceDomainFallsBackToDefaultHost()
        {
            // With the config key gone, RegReadKey returns "", so the default host comes back
            // unchanged.
            CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, Globals.RS_SERVICE_CONFIG);

            Assert.Equal("assist.example", CWebUtils.GetServiceDomainOrDefault("assist.example", ""));
        }

        [Fact]
        public void UpdateRegConfigWritesPluginEntries()
        {
            GlobalConf.SetArg("DC", "eu");
            GlobalConf.SetArg("cxp_token", "token-1");
            // Deleted first, so the values read below can only come from this run.
            CRegUtils.RegDelSubKeyTree(TestEnvironment.UserRoot, UninstallKey);

            Assert.True(NewInstall().UpdateRegConfig());

            string infoKey = Utils.GetCurrentSID() + @"\" + Globals.CXP_INFO_EXE;
            Assert.Equal("token-1", CRegUtils.RegReadKey(TestEnvironment.UserRoot, infoKey, Globals.CXP_TOKEN));
            Assert.Equal("eu", CRegUtils.RegReadKey(TestEnvironment.UserRoot, infoKey, Globals.DC));
            Assert.Equal("Evdeza Assist - Customer Plugin", CRegUtils.RegReadKey(TestEnvironment.UserRoot, UninstallKey, "DisplayName"));
            Assert.Equal(TestEnvironment.InstallPath, CRegUtils.RegReadKey(TestEnvironment.UserRoot, UninstallKey, "InstallLocation"));
            // Compared as text, so both a DWORD 1 and a string "1" pass.
            Assert.Equal("1", CRegUtils.RegReadKey(TestEnvironment.UserRoot, UninstallKey, "NoModify"));
            Assert.EndsWith(@"\CustomerPluginApp.exe -app_type Uninstall -installer_type EXE", CRegUtils.RegReadKey(TestEnvironment.UserRoot, UninstallKey, "UnInstallString"));
        }

        [Fact]
        public void DesktopShortcutPointsAtPluginExe()
        {
            Assert.True(NewInstall().CreateDesktopShortCut());

            byte[] link = File.ReadAllBytes(Path.Combine(env.Desktop, Globals.CUSTOMER_PLUGIN_SHORTCUT));
            // The first int is the header size, 76, and the next 16 bytes are the Shell Link
            // CLSID.
            Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(link.Skip(4).Take(16).ToArray()));
            // The target path must appear in the Encoding.Default bytes of the LinkInfo block. The
            // working directory is searched as UTF-16 bytes, with both the link and the expected
            // value turned into dash-separated hex.
            Assert.Contains(TestEnvironment.InstallPath + @"\" + Globals.CX_PLUGIN_EXE_NAME, Encoding.Default.GetString(link));
            Assert.Contains(BitConverter.ToString(Encoding.Unicode.GetBytes(TestEnvironment.InstallPath)), BitConverter.ToString(link));
        }

        [Fact]
        public void SchedulerTaskStartsPluginAtLogon()
        {
            Assert.True(NewInstall().CreateSchedulerTask());

            // The registration is read back from <task name>.task in env.TaskDir, which holds one
            // key=value line per setting.
            string[] task = File.ReadAllLines(Path.Combine(env.TaskDir, "CustomerPluginUpdate.task"));
            Assert.Contains("name=CustomerPluginUpdate", task);
            Assert.Contains("logon_type=InteractiveToken", task);
            Assert.Contains(task, l => l.StartsWith("trigger=logon of "));
            // The action line is path|arguments|working folder, and the working folder must be the
            // executable's own folder.
            Assert.Contains($"exec={ExePath}|-app_type UPDATE -installer_type EXE|{TestEnvironment.InstallPath}", task);
        }

        [Fact]
        public void DeleteOldInstallerEntriesRemovesOldKeyAndShortcut()
        {
            string oldKey = Utils.GetCurrentSID() + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdeza Assist Customer Plugin";
            string oldShortcut = Path.Combine(env.Desktop, "Evdeza Assist - Evdeza Assist Customer Plugin");
            // Created with a Sub subkey, so the check below passes only if the whole tree is
            // deleted.
            CRegUtils.RegCreateKey(TestEnvironment.UserRoot, oldKey + @"\Sub", "DisplayName", "old");
            Directory.CreateDirectory(env.Desktop);
            // An empty file is enough, since only its existence is checked afterwards.
            File.WriteAllText(oldShortcut, "");

            Assert.True(NewInstall().DeleteOldInstallerEntries());

            Assert.False(CRegUtils.RegCheckPathExists(TestEnvironment.UserRoot, oldKey));
            Assert.False(File.Exists(oldShortcut));
        }
    }
}
