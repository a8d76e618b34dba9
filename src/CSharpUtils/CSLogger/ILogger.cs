/*
 * Logging calls the utilities use. SetFileName names the log file and its folder. Each level
 * method takes only the message text; the compiler fills methodName and LineNumber with the
 * caller's member name and line through the caller-info attributes.
 */
using System.Runtime.CompilerServices;

namespace CSharpUtils.CSLogger
{
    //logging contract implemented by Logger
    public interface ILogger
    {
        void SetFileName(string Filename, string logFileDirectoryPath, bool append = true);
        void Debug(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Error(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Fatal(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Info(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Trace(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Warning(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
    }
}
