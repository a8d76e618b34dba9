/*
 * Writes timestamped, level-tagged lines to one UTF-8 text file whose path is fixed by
 * SetFileName. SetFileName must run first: it gathers process and assembly details into
 * GlobalDiagnosticsContext, builds the path, creates the directory, may truncate the file with a
 * creation line, and then appends a banner header. Each public level method puts the caller's
 * member name and line number in front of the message. WriteFormattedLog then adds the process id,
 * date, time and level, and WriteLine opens the file, appends the line and closes it again under a
 * lock. Write failures are caught and printed to the console, so callers never see them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.IO;
using Microsoft.VisualBasic.Devices;
using System.Linq;

namespace CSharpUtils.CSLogger
{   
    /// <summary>
    /// ComVisible(false) keeps this class hidden from COM clients even though it is public.
    /// </summary>
    [ComVisible(false)]
    public class Logger: ILogger
    {
        /// <summary>
        /// Only picks the tag text that WriteFormattedLog puts in each prefix. It is private, so
        /// callers choose a level only through the public level methods.
        /// </summary>
        [Flags]
        enum LogLevel
        {
            TRACE,
            INFO,
            DEBUG,
            WARNING,
            ERROR,
            FATAL
        }

        /// <summary>
        /// Serializes writes from this instance so two threads never open the file or write lines
        /// at the same moment. It is an instance field, so it does not coordinate separate Logger
        /// instances or processes.
        /// </summary>
        private readonly object fileLock = new object();

        private const string FILE_EXT = ".log";

        /// <summary>
        /// Day-first date pattern used for the creation line, the header date and every entry
        /// prefix.
        /// </summary>
        private const string datetimeFormat="dd/MM/yyyy";

        /// <summary>
        /// Stays null until SetFileName calls InitGlobalparamsForLog; InitLogHeader reads it right
        /// after.
        /// </summary>
        private Dictionary<string, string> GlobalDiagnosticsContext;

        /// <summary>
        /// Set by SetFileName; WriteLine writes to whatever value it holds. If it is still unset,
        /// the writer constructor fails and the failure only reaches the console.
        /// </summary>
        public string log_file_path
        {
            get;
            set;
        }

        public void SetFileName(string Filename, string logFileDirectoryPath, bool append = true)
        {
            InitGlobalparamsForLog();
            // The path is directory, backslash, name, then ".log". For example "C:\logs" and "app"
            // give "C:\logs\app.log".
            this.log_file_path = logFileDirectoryPath + "\\" + Filename + FILE_EXT;
            Directory.CreateDirectory(logFileDirectoryPath);
            string app_msg = this.log_file_path + " is created.";

            // A missing file forces a fresh start even when append was requested, so every new
            // file begins with the creation line.
            if (!File.Exists(this.log_file_path))
            {
                append = false;
            }

            // WriteLine with append false truncates. Passing append=false for an existing file
            // therefore discards its earlier content before the header is written.
            if (!append)
            {
                WriteLine(DateTime.Now.ToString(datetimeFormat) + " " + app_msg, false);
            }

            // The header is appended on every call, so each session in an appended file gets its
            // own banner.
            InitLogHeader();
        }

        private void InitLogHeader()
        {
            // The leading blank lines separate this session's banner from the previous session's
            // entries.
            WriteLine("\n\n****************************************************************************************************************************", true);

            // InitGlobalparamsForLog adds all five keys before this runs from SetFileName, so the
            // detail block is written whenever that method completes.
            if (GlobalDiagnosticsContext.ContainsKey("Application") && GlobalDiagnosticsContext.ContainsKey("Version") && 
                GlobalDiagnosticsContext.ContainsKey("ProcessFullpath") && GlobalDiagnosticsContext.ContainsKey("BuildTimestamp")
                && GlobalDiagnosticsContext.ContainsKey("OsName"))
            {
                // DateTime.Today gives the date only, so the header shows no time of day.
                String header_log_str = String.Format("\t\t\tLogging started from: [{0}] \n\t\t\tProduct Name: Evdeza Assist \n\t\t\tApplication: {1} \n\t\t\tVersion: {2} \n\t\t\tProcess path: {3} \n\t\t\tBuildTimestamp: {4} \n\t\t\tOs Details: {5}",
                    DateTime.Today.ToString(datetimeFormat), this.GlobalDiagnosticsContext["Application"], this.GlobalDiagnosticsContext["Version"],
                    this.GlobalDiagnosticsContext["ProcessFullpath"], this.GlobalDiagnosticsContext["BuildTimestamp"], this.GlobalDiagnosticsContext["OsName"]);

                WriteLine(header_log_str, true);
            }
            WriteLine("****************************************************************************************************************************\n", true);
        }

        private void InitGlobalparamsForLog()
        {
            // The dictionary is rebuilt on each SetFileName call, so repeated calls refresh the
            // details rather than adding duplicate keys.
            this.GlobalDiagnosticsContext = new Dictionary<string, string>
            {
                { "Application", Assembly.GetExecutingAssembly().GetName().Name },
                { "Version", Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                { "ProcessFullpath", Process.GetCurrentProcess().MainModule.FileName }
            };

            OperatingSystem currentOS = System.Environment.OSVersion;
            // ComputerInfo from the Visual Basic library supplies the readable OS name to go with
            // the numeric version string.
            var OSName = new ComputerInfo().OSFullName;
            string osInfo = String.Format("Version:{0} - Name: {1} ", currentOS.VersionString, OSName);
            GlobalDiagnosticsContext.Add("OsName", osInfo);

            // This is the file-system creation time of the executing assembly's file, which
            // changes when the file is copied.
            DateTime assemblyCreationTime = File.GetCreationTime(Assembly.GetExecutingAssembly().Location);
            GlobalDiagnosticsContext.Add("BuildTimestamp", assemblyCreationTime.ToString());
        }

        //debug log - not written
        public void Debug(string text, [CallerMemberName] string methodName = "",
                                       [CallerLineNumber] int LineNumber = 0)
        {
        }

        //error overload
        public void Error(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.ERROR, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }

        //fatal overload
        public void Fatal(string text, [CallerMemberName] string methodName = "",
                                       [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.FATAL, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }

        //info overload
        public void Info(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.INFO, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }

        //trace overload
        public void Trace(string text, [CallerMemberName] string methodName = "",
                                       [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.TRACE, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }

        //warning overload
        public void Warning(string text, [CallerMemberName] string methodName = "",
                                         [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.WARNING, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }


        //file io handling
        private void WriteLine(string text, bool append=true)
        {
            try
            {
                // Null or empty text is skipped silently, so no blank line is written.
                if (String.IsNullOrEmpty(text))
                    return;
                
                lock (fileLock)
                {
                    //creates the log file if it doesnt exist
                    using (StreamWriter write_data = new StreamWriter(this.log_file_path, append, Encoding.UTF8))
                    {
                        write_data.WriteLine(text);
                    }
                }
            }
            catch (Exception exp)
            {
                // The exception is swallowed after printing, so logging never breaks the caller.
                Console.WriteLine("Exception Occurred in LOG : " + exp.Message);
            }
        }


        //log with level and date and time
        private void WriteFormattedLog(LogLevel level, string text)
        {
            string pretext;
            string dateInFormat = DateTime.Now.ToString(datetimeFormat);
            // "ffff" gives ten-thousandths of a second, so entries within the same second can
            // still be ordered.
            string timeInFormat = DateTime.Now.ToString("HH:mm:ss:ffff");
            // The process id lets lines from several processes writing to the same file be told
            // apart.
            string pid = Process.GetCurrentProcess().Id.ToString();
            switch (level)
            {
                case LogLevel.TRACE:
                    pretext = pid + " " + dateInFormat + " " + timeInFormat + " [TRACE]" + "\t";
                    break;
                case LogLevel.INFO:
                    pretext = pid + " " + dateInFormat + " " + timeInFormat + " [INFO]" + "\t";
                    break;
                case LogLevel.DEBUG:
                    pretext = pid + " " + dateInFormat + " " + timeInFormat + " [DEBUG]" + "\t";
                    break;
                case LogLevel.WARNING:
                    pretext = pid + " " + dateInFormat + " " + timeInFormat + " [WARNING]";
                    break;
                case LogLevel.ERROR:
                    pretext = pid + " " + dateInFormat + " " + timeInFormat + " [ERROR]" + "\t";
                    break;
                case LogLevel.FATAL:
                    pretext = pid + " " + dateInFormat + " " + timeInFormat + " [FATAL]" + "\t";
                    break;
                default:
                    // Reached only for a value outside the six named levels; such lines carry no
                    // pid and no tag.
                    pretext = dateInFormat + " " + timeInFormat;
                    break;
            }
            //Writing to the File
            WriteLine(pretext + text);
        }

    }

   
}
