/*
 * Reads and writes registry keys and values under HKEY_USERS or HKEY_LOCAL_MACHINE. Each public
 * method gets its root from OpenRoot, which picks the hive and view from an HKMODE, and does one
 * operation inside nested using blocks. On any exception it logs the error, records it in the
 * shared CErrorHandler and returns its default: an empty string or false. Writes go through
 * SetValue, which creates the key path as needed.
 */
using System;
using Microsoft.Win32;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;

namespace CSharpUtils.RegUtils
{
    //root hive and view of a registry access; the DoNotCheck flags select the default view
    [Flags]
    public enum HKMODE
    {
        HKU = 1,
        HKLM = 2,
        /// <summary>
        /// Either DoNotCheck flag on its own makes OpenRoot use the default view; OpenRoot does not
        /// tell the two apart.
        /// </summary>
        DoNotCheckOsBitForDefault = 4,
        DoNotCheckCurrentProcessBitForDefault = 8
    }

    internal class CRegUtils
    {
        private static RegistryKey OpenRoot(HKMODE mode)
        {
            // HKLM wins when both hive flags are set. With neither flag set, HKEY_USERS is used.
            RegistryHive hive = mode.HasFlag(HKMODE.HKLM) ? RegistryHive.LocalMachine : RegistryHive.Users;
            bool defaultView = mode.HasFlag(HKMODE.DoNotCheckOsBitForDefault) || mode.HasFlag(HKMODE.DoNotCheckCurrentProcessBitForDefault);
            // HKLM alone on a 64-bit OS opens the 64-bit view, even from a 32-bit process. With a
            // DoNotCheck flag, or on a 32-bit OS, the default view is used; for a 32-bit process
            // on a 64-bit OS that is the redirected 32-bit view.
            RegistryView view = defaultView || !Environment.Is64BitOperatingSystem ? RegistryView.Default : RegistryView.Registry64;
            return RegistryKey.OpenBaseKey(hive, view);
        }

        private static void LogException(Exception exp, ILogger logger)
        {
            logger?.Fatal($"Exception occurred msg:{exp.Message} - exc:{exp} - inn_exc:{(exp.InnerException != null ? exp.InnerException.ToString() : "NULL")}");
            CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), exp.Message);
        }

        //value of name under path as a string, empty when missing
        public static string RegReadKey(HKMODE mode, string path, string name, ILogger logger = null)
        {
            string value = "";
            try
            {
                using (RegistryKey root = OpenRoot(mode))
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    // A missing key and a missing value both end as "". Other value kinds go
                    // through ToString, so a DWORD of 1 reads as "1".
                    value = key?.GetValue(name)?.ToString() ?? "";
                }
            }
            catch (Exception exp)
            {
                LogException(exp, logger);
            }
            return value;
        }

        public static bool RegCheckPathExists(HKMODE mode, string path, ILogger logger = null)
        {
            bool exists = false;
            try
            {
                using (RegistryKey root = OpenRoot(mode))
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    // OpenSubKey returns null rather than throwing when the path is absent, so a
                    // missing path gives false without being logged.
                    exists = key != null;
                }
            }
            catch (Exception exp)
            {
                LogException(exp, logger);
            }
            return exists;
        }

        //creates subFolder, which may hold several levels, under parentPath
        public static bool RegCreateFolder(HKMODE mode, string parentPath, string subFolder, ILogger logger = null)
        {
            bool created = false;
            try
            {
                using (RegistryKey root = OpenRoot(mode))
                using (RegistryKey parent = root.CreateSubKey(parentPath.TrimEnd('\\')))
                using (RegistryKey key = parent.CreateSubKey(subFolder))
                {
                    created = key != null;
                }
            }
            catch (Exception exp)
            {
                LogException(exp, logger);
            }
            return created;
        }

        public static bool RegCreateKey(HKMODE mode, string path, string name, string value, ILogger logger = null)
        {
            return SetValue(mode, path, name, value, RegistryValueKind.String, logger);
        }

        /// <summary>
        /// Stores the value as a 32-bit DWORD, where RegCreateKey stores a string. Both overwrite
        /// an existing value of the same name.
        /// </summary>
        public static bool RegCreateDwordKey(HKMODE mode, string path, string name, int value, ILogger logger = null)
        {
            return SetValue(mode, path, name, value, RegistryValueKind.DWord, logger);
        }

        private static bool SetValue(HKMODE mode, string path, string name, object value, RegistryValueKind kind, ILogger logger)
        {
            bool isSet = false;
            try
            {
                using (RegistryKey root = OpenRoot(mode))
                using (RegistryKey key = root.CreateSubKey(path))
                {
                    key.SetValue(name, value, kind);
                    isSet = true;
                }
            }
            catch (Exception exp)
            {
                LogException(exp, logger);
            }
            return isSet;
        }

        //deletes the key at path with all its subkeys; a missing key is not an error
        public static bool RegDelSubKeyTree(HKMODE mode, string path, ILogger logger = null)
        {
            bool deleted = false;
            try
            {
                using (RegistryKey root = OpenRoot(mode))
                {
                    // With false, a path that does not exist raises no exception, so deleting a
                    // missing key still returns true.
                    root.DeleteSubKeyTree(path, false);
                    deleted = true;
                }
            }
            catch (Exception exp)
            {
                LogException(exp, logger);
            }
            return deleted;
        }
    }
}
