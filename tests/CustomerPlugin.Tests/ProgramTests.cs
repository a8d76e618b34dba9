/*
 * Tests reach the installer's private Program members through reflection and check which status
 * windows appear and where the log file is written. ShowStatus queues the private status method on
 * the shared UI thread, with a timer that records and closes each open form, so a test can count
 * windows with no user present. The static constructor answers failed loads of
 * PresentationFramework with a small in-memory assembly. Both tests belong to the "install"
 * collection and share its TestEnvironment fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CSharpUtils.CommonUtils;
using CSharpUtils.Globals;
using Xunit;

namespace CustomerPlugin.Tests
{
    [Collection("install")]
    public class ProgramTests
    {
        /// <summary>
        /// Tests reset this private static flag to false before and after use, so silent mode
        /// turned on by "/S" does not carry into later calls.
        /// </summary>
        private static readonly FieldInfo Silent = typeof(Program).GetField("isSilentInstallation", BindingFlags.NonPublic | BindingFlags.Static);

        //calls Program.ShowStatusMsgAfterInstallation and returns the captions of the windows it opened, closing each
        private static List<string> ShowStatus(int errCode, string errStr, RecordingLogger logger)
        {
            // The UI thread fills this list, and it is read only after RunOnUiThread has waited
            // for that work to finish.
            var shown = new List<string>();
            TestEnvironment.RunOnUiThread(() =>
            {
                Program.log = logger;
                // This WinForms timer ticks only while a message loop runs, such as a modal
                // dialog's loop, so every 200 ms during a dialog it records and closes all open
                // forms.
                var timer = new Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    // OpenForms is copied first because closing a form removes it from that
                    // collection during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        shown.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                // Invoke blocks until the method returns, and any exception arrives wrapped in
                // TargetInvocationException, which RunOnUiThread throws again on the test thread.
                typeof(Program).GetMethod("ShowStatusMsgAfterInstallation", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { errCode, errStr });
                // Disposing stops the timer, so it cannot close windows opened by a later call on
                // the same thread.
                timer.Dispose();
            });
            return shown;
        }

        //Mono has no WPF; an empty window type lets the JIT compile the method that names the success window
        static ProgramTests()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Every other failed load gets null, so that load fails as it would without this
                // handler.
                if (!e.Name.StartsWith("PresentationFramework,")) return null;
                var assembly = System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), System.Reflection.Emit.AssemblyBuilderAccess.Run);
                var module = assembly.DefineDynamicModule("PresentationFramework");
                var window = module.DefineType("System.Windows.Window", TypeAttributes.Public);
                // Any call to the generated ShowDialog throws NotSupportedException.
                var il = window.DefineMethod("ShowDialog", MethodAttributes.Public, typeof(bool?), Type.EmptyTypes).GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Newobj, typeof(NotSupportedException).GetConstructor(Type.EmptyTypes));
                il.Emit(System.Reflection.Emit.OpCodes.Throw);
                window.CreateType();
                module.DefineType("System.Windows.Controls.CheckBox", TypeAttributes.Public).CreateType();
                return assembly;
            };
        }

        [Fact]
        public void StatusAfterInstallationFollowsErrorCode()
        {
            var logger = new RecordingLogger();
            // The install folder is emptied so files from earlier tests cannot change which window
            // is chosen.
            Utils.DeleteFiles(TestEnvironment.InstallPath);
            Silent.SetValue(null, false);

            // Codes 1224 and 0 must each show exactly one form with the same caption, while 1223
            // shows none and logs the cancel line.
            Assert.Equal(new[] { "Evdeza Assist" }, ShowStatus(1224, "Failed to download components.", logger));
            Assert.Equal(new[] { "Evdeza Assist" }, ShowStatus(0, "", logger));
            Assert.Empty(ShowStatus(1223, "", logger));
            Assert.Contains("User cancelled the installation", logger.Lines);

            // After "/S" is parsed, even the failing code 1224 must show no window, and the
            // finally block clears the flag even when the assertion fails.
            Program.ProcessCommandLineArguments(new[] { "setup", "/S" });
            try
            {
                Assert.Empty(ShowStatus(1224, "Failed to download components.", logger));
            }
            finally
            {
                Silent.SetValue(null, false);
            }
            // No logged line across all the calls above may start with "Exception".
            Assert.DoesNotContain(logger.Lines, l => l.StartsWith("Exception"));
        }

        [Fact]
        public void LoggerWritesUnderLocalAppData()
        {
            Program.log = new CSharpUtils.CSLogger.Logger();
            typeof(Program).GetMethod("InitLogger", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // A fresh GUID keeps the assertion from matching text that an earlier run left in the
            // same file.
            string marker = Guid.NewGuid().ToString();

            Program.log.Info(marker);

            string logFile = Path.Combine(Utils.GetLocalAppDataPath(), @"EvdezaMeeting\log") + @"\CXPluginExeInstaller.log";
            Assert.Contains(marker, File.ReadAllText(logFile));
        }
    }
}
