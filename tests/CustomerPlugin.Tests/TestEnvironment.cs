/*
 * A shared fixture starts the Python stub server on a free loopback port, waits for it, and writes
 * its URL into the machine-wide service key. It also redirects the user's Desktop shell folder to
 * a temporary directory and sets the task directory variable, and Dispose deletes all of these
 * again. A single background STA thread runs queued actions, so every WinForms call in the tests
 * happens on one thread. RecordingLogger keeps log text in memory, and ResetError sets the shared
 * error handler back to success. The assembly attribute turns off parallel runs for the whole test
 * assembly, because this registry and process state is global.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CSharpUtils.CommonUtils;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;
using CSharpUtils.RegUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomerPlugin.Tests
{
    //logger that keeps what it is given
    public class RecordingLogger : ILogger
    {
        /// <summary>
        /// Lines keep the order of the calls, and SetFileName is ignored, so nothing is written to
        /// disk.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public void SetFileName(string Filename, string logFileDirectoryPath, bool append = true) { }
        public void Debug(string text, string methodName = "", int LineNumber = 0) => Add(text);
        public void Error(string text, string methodName = "", int LineNumber = 0) => Add(text);
        public void Fatal(string text, string methodName = "", int LineNumber = 0) => Add(text);
        public void Info(string text, string methodName = "", int LineNumber = 0) => Add(text);
        public void Trace(string text, string methodName = "", int LineNumber = 0) => Add(text);
        public void Warning(string text, string methodName = "", int LineNumber = 0) => Add(text);
        /// <summary>
        /// The lock keeps calls from several threads from corrupting the list.
        /// </summary>
        private void Add(string text) { lock (Lines) Lines.Add(text); }
    }

    //runs stubs/update_server.py, points the service domain, the desktop and the scheduler stand-in at temporary places
    public sealed class TestEnvironment : IDisposable
    {
        /// <summary>
        /// Keys under this root start with the current user's SID, as ShellFolders does.
        /// </summary>
        public const HKMODE UserRoot = HKMODE.HKU | HKMODE.DoNotCheckOsBitForDefault | HKMODE.DoNotCheckCurrentProcessBitForDefault;
        public static readonly string ServerKey = Globals.RS_SERVICE_CONFIG + @"\" + Globals.RS_SERVER_DETAILS;
        public static readonly string ShellFolders = Utils.GetCurrentSID() + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
        public static readonly string InstallPath = Path.Combine(Utils.GetLocalAppDataPath(), @"EvdezaMeeting\CustomerPlugin");
        /// <summary>
        /// A GUID suffix gives each fixture instance its own new directories.
        /// </summary>
        public readonly string Desktop = Path.Combine(Path.GetTempPath(), "cxp-desktop-" + Guid.NewGuid().ToString("N"));
        public readonly string TaskDir = Path.Combine(Path.GetTempPath(), "cxp-tasks-" + Guid.NewGuid().ToString("N"));
        public readonly string ServerUrl;
        private readonly Process server;

        public TestEnvironment()
        {
            int port = FreePort();
            ServerUrl = "http://127.0.0.1:" + port;
            // The path climbs five directories from the test binaries to the folder that holds
            // stubs.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            // Standard error is redirected and drained by the empty handler below, so the child
            // cannot stall on a full pipe.
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "update_server.py")}\" {port}") { UseShellExecute = false, RedirectStandardError = true });
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            // The loop polls up to 50 times at 100 ms, about 5 s, and then goes on even if the
            // port never opened.
            for (int i = 0; i < 50 && !PortOpen(port); i++) Thread.Sleep(100);
            PointServiceAt(ServerUrl);
            CRegUtils.RegCreateKey(UserRoot, ShellFolders, "Desktop", Desktop);
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_STUB_DIR", TaskDir);
        }

        public static void PointServiceAt(string url) => CRegUtils.RegCreateKey(HKMODE.HKLM, ServerKey, Globals.RS_SERVICE_DOMAIN, url);

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, and the listener is stopped so the server can
            // bind the number it returns.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool PortOpen(int port)
        {
            // A connection that succeeds is disposed at once, and only a refused connection counts
            // as closed.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        //WinForms under Mono keeps to the first thread that runs a message loop, so every window of the tests runs on this one
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        static TestEnvironment()
        {
            // GetConsumingEnumerable blocks until work is added and never ends, so the thread is
            // marked background to keep it from holding the process open.
            var thread = new Thread(() => { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            // The apartment state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void RunOnUiThread(Action work)
        {
            var done = new ManualResetEventSlim();
            Exception error = null;
            // The exception is captured for the caller, and done is set in finally, so the waiting
            // thread is always released.
            uiWork.Add(() => { try { work(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            // A hung action, such as a dialog that was never closed, fails this assertion after 90
            // s while still holding the UI thread.
            Assert.True(done.Wait(TimeSpan.FromSeconds(90)));
            if (error != null) throw error;
        }

        public static void ResetError()
        {
            CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.SUCCESS, "", "", 0);
        }

        public void Dispose()
        {
            server.Kill();
            // The whole RS_SERVICE_CONFIG tree is removed, not only the server details key, and
            // the whole Shell Folders key goes with the Desktop value.
            CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, Globals.RS_SERVICE_CONFIG);
            CRegUtils.RegDelSubKeyTree(UserRoot, ShellFolders);
            Utils.DeleteFiles(Desktop);
            Utils.DeleteFiles(TaskDir);
        }
    }

    /// <summary>
    /// xUnit builds one TestEnvironment for every class in the "install" collection and disposes it
    /// after the last of them finishes.
    /// </summary>
    [CollectionDefinition("install")]
    public class InstallCollection : ICollectionFixture<TestEnvironment> { }
}
