/*
 * Carries out a per-user install as a series of bool-returning steps that callers run through
 * IInstallApp. The constructor sets the install folder under local app data. InitAppConfig then
 * either refuses the install, when a machine-wide registry entry exists, or loads the static
 * CXPluginConf. The download, registry and server-name steps read CXPluginConf, so InitAppConfig
 * must run before them. Registry work goes to the current user's hive under HKEY_USERS, addressed
 * by SID. Each step catches its own exceptions, logs them and records them in the CErrorHandler
 * singleton, so a failure shows up as a false return rather than a throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CSharpUtils.AdminUtils;
using CSharpUtils.CommonUtils;
using CSharpUtils.CSLogger;
using CSharpUtils.Connection;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;
using CSharpUtils.JsonResponses;
using CSharpUtils.RegUtils;
using CSharpUtils.SchedulerUtils;
using CSharpUtils.WebUtils;
using MeetingPlugin.Common.Source;
using Microsoft.Win32.TaskScheduler;

namespace CustomerPlugin.Source
{
    class CXPluginInstallApp : IInstallApp
    {
        /// <summary>
        /// Install folder used for the downloaded package, the shortcut target, the registry values
        /// and the scheduled task; it stays empty if CheckAppPermissions failed.
        /// </summary>
        private string configPath = string.Empty;
        /// <summary>
        /// Static and shared by all instances; it is null until InitAppConfig succeeds, and
        /// DownloadComponents and UpdateRegConfig read it without a null check.
        /// </summary>
        public static CXPluginConf CXPluginConf;
        /// <summary>
        /// Static, so each constructor call replaces the logger for every instance; all calls use
        /// ?. so a null logger only turns logging off.
        /// </summary>
        private static ILogger log;
        public CXPluginInstallApp(ILogger logIns = null)
        {
            try
            {
                log = logIns;
                log?.Debug("Initiating the application");
                // Runs at construction so configPath is set before any step runs; its bool result
                // is ignored here, and failures reach only the log and the error handler.
                CheckAppPermissions();
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
        }

        public bool CheckAppPermissions()
        {
            bool initPermissions = false;
            try
            {
                //Create the config path if not exist. Else Set the config path as well.
                configPath = Path.Combine(Utils.GetLocalAppDataPath(log), @"EvdezaMeeting\CustomerPlugin");
                // Creates any missing parent folders and does nothing if the folder already
                // exists, so running the installer again does not fail here.
                Directory.CreateDirectory(configPath);

                initPermissions = true;
                log?.Info($"CheckAppPermissions - initPermissions:{initPermissions} - ConfigPath:{configPath}");
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return initPermissions;
        }

        public bool InitAppConfig()
        {
            bool initAppConfig = false;

            try
            {
                log?.Trace($"InitAppConfig - Init the application configuration");

                // Looks only in HKLM at Globals.CXP_INFO_MSI; an entry under the user's own hive
                // does not block this install.
                bool alreadyInstalled = CheckIfCustomerpluginAlreadyInstalled(Globals.CXP_INFO_MSI);

                if (!alreadyInstalled) // we will not allow other way of installation when minimum required version of MSI or in-app based installed version is present
                {
                    log?.Info("Customer plugin is not installed in the device, proceed with installation");
                    // Stored in the static field that DownloadComponents, UpdateRegConfig and
                    // ConstructWebserverNameFromDc read.
                    CXPluginConf = CXPluginConf.GetInstance(log);

                    initAppConfig = true;
                }
                else
                {
                    log?.Error("Customer plugin already installed via MSI exist");
                }
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return initAppConfig;
        }
        public bool DownloadComponents()
        {
            bool resStatus = false;
            try
            {

                Dictionary<string, string> paramMap = new Dictionary<string, string>();
                paramMap.Add("os", "windows");
                // The token parameter is added only when the token is non-empty; otherwise the
                // request carries just os, format and version.
                if (!string.IsNullOrEmpty(CXPluginConf.GetCxpToken()))
                {
                    paramMap.Add("cxp_token", CXPluginConf.GetCxpToken());
                }

                log?.Info($"download with zip format");
                paramMap.Add("format", "zip");

                //Change version to 0 to handle mismatch in version scenario like f6 -> cx or f7 -> cx
                paramMap.Add("version", "0");
                CheckUpdateRootObject updateResRootObject;

                // The host is built from the data-centre code and passed with the token to
                // GetServiceDomainOrDefault to get the domain. On success the out parameter holds
                // the update response.
                resStatus = CWebUtils.FetchCheckUpdateDetailsForCustomerPlugin(CWebUtils.GetServiceDomainOrDefault(ConstructWebserverNameFromDc(), CXPluginConf.GetCxpToken(), log), paramMap, out updateResRootObject, log);
                if (!resStatus)
                {
                    log?.Fatal($"FetchCheckUpdateDetailsForCustomerPlugin failed");
                    return resStatus; //Without response object we cannot move further
                }

                // Passes the response, the package file name and configPath to the download
                // helper; its bool becomes the method's result.
                resStatus = CWebUtils.ParseAndDownloadComponentFromCheckUpdateRes(updateResRootObject, Globals.CXP_ZIP_FILENAME, configPath, log);
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return resStatus;
        }

        public bool UpdateRegConfig()
        {
            bool resStatus = true;

            try
            {
                // Both writes run in order, and the step succeeds only if both of them do.
                resStatus = UpdateCxpDetailsInRegistry(CXPluginConf.GetCxpToken(), CXPluginConf.GetDc());
                resStatus = UpdateUninstallDetailsInRegistry() && resStatus;
                log?.Trace($"Update Cxp details & Uninstall details in registry - res: {resStatus}");
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return resStatus;
        }

        public bool CreateDesktopShortCut()
        {
            var status = false;
            try
            {
                // Bitwise-ORs HKU with the two DoNotCheck flags into a single HKMODE value; every
                // HKU access in this class builds the same combination.
                var rootKey = HKMODE.HKU | HKMODE.DoNotCheckOsBitForDefault | HKMODE.DoNotCheckCurrentProcessBitForDefault;
                // Reads the Desktop value from the user's own Shell Folders key, e.g.
                // <SID>\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders.
                string path = Utils.GetCurrentSID(log) + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
                string keyName = "Desktop";
                string desktopPath = CRegUtils.RegReadKey(rootKey, path, keyName, log);
                // A missing or empty value falls back to the desktop folder that .NET reports for
                // the running process's user.
                if (string.IsNullOrEmpty(desktopPath))
                {
                    desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }

                // Names the shortcut Globals.CUSTOMER_PLUGIN_SHORTCUT and points it at
                // Globals.CX_PLUGIN_EXE_NAME inside configPath, so the exe is expected there when
                // the shortcut is used.
                status = AdminUtils.CreateShortcut(Globals.CUSTOMER_PLUGIN_SHORTCUT, desktopPath, configPath, Globals.CX_PLUGIN_EXE_NAME, false, log);
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return status;
        }
        private bool UpdateUninstallDetailsInRegistry()
        {
            bool resStatus = true;

            try
            {
                var rootKey = HKMODE.HKU | HKMODE.DoNotCheckOsBitForDefault | HKMODE.DoNotCheckCurrentProcessBitForDefault;
                // Appends Globals.CXP_UNINSTALL_EXE to the SID to form the per-user uninstall key
                // that the values below are written into.
                string keyPathUninstall = Utils.GetCurrentSID(log) + @"\" + Globals.CXP_UNINSTALL_EXE;
                bool isPathExist = CRegUtils.RegCheckPathExists(HKMODE.HKU, keyPathUninstall, log);

                // Creates the display-named subkey under the user's Uninstall key only when the
                // entry is missing; if that creation fails, none of the values below are written.
                if (!isPathExist)
                {
                    resStatus = CRegUtils.RegCreateFolder(rootKey, Utils.GetCurrentSID(log) + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall\", "Evdeza Assist - Customer Plugin", log);
                }
                if (resStatus)
                {
                    // The non-short-circuit & runs every write even after one fails, while
                    // resStatus ends true only if all of them succeeded.
                    resStatus = resStatus & CRegUtils.RegCreateKey(rootKey, keyPathUninstall, "DisplayIcon", Path.Combine(configPath, Globals.CX_PLUGIN_EXE_NAME), log);
                    resStatus = resStatus & CRegUtils.RegCreateKey(rootKey, keyPathUninstall, "DisplayName", "Evdeza Assist - Customer Plugin", log);
                    // Uses this executing assembly's version, so the entry shows the installer's
                    // version rather than the downloaded package's.
                    resStatus = resStatus & CRegUtils.RegCreateKey(rootKey, keyPathUninstall, "DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(), log);
                    resStatus = resStatus & CRegUtils.RegCreateKey(rootKey, keyPathUninstall, "HelpLink", "https://www.evdeza.com/assist/help/overview.html", log);
                    resStatus = resStatus & CRegUtils.RegCreateKey(rootKey, keyPathUninstall, "InstallLocation", configPath, log);
                    // Stored as DWORD 1, which makes the Windows uninstall list offer removal but
                    // no Modify option.
                    resStatus = resStatus & CRegUtils.RegCreateDwordKey(rootKey, keyPathUninstall, "NoModify", 1, log);
                    resStatus = resStatus & CRegUtils.RegCreateKey(rootKey, keyPathUninstall, "Publisher", "Evdeza Corp", log);
                    resStatus = resStatus & CRegUtils.RegCreateKey(rootKey, keyPathUninstall, "Shortcut", Globals.CUSTOMER_PLUGIN_SHORTCUT, log);

                    //InstallerType is required for 'Clean Zombie Process' logic
                    //Always will be EXE
                    string uninstallStr = configPath + @"\CustomerPluginApp.exe -app_type Uninstall -installer_type EXE";
                    // The value is configPath and the exe name joined by plain concatenation,
                    // followed by the uninstall arguments.
                    resStatus = resStatus & CRegUtils.RegCreateKey(rootKey, keyPathUninstall, "UnInstallString", uninstallStr, log);
                }
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }

            return resStatus;
        }
        private bool UpdateCxpDetailsInRegistry(string cxp_token, string dc)
        {
            bool resStatus = true;

            // basePath ends with a backslash, so Globals.CXP_INFO_EXE is appended directly as a
            // path relative to the user's hive.
            string basePath = Utils.GetCurrentSID(log) + @"\";
            try
            {
                var rootKey = HKMODE.HKU | HKMODE.DoNotCheckOsBitForDefault | HKMODE.DoNotCheckCurrentProcessBitForDefault;
                string keyPathHkcuCx = basePath + Globals.CXP_INFO_EXE;
                bool isPathExist = CRegUtils.RegCheckPathExists(rootKey, keyPathHkcuCx, log);
                if (!isPathExist)
                {
                    // Creates the installer's subkey chain under the user's Software key only when
                    // the info key is missing.
                    resStatus = CRegUtils.RegCreateFolder(rootKey, basePath + @"Software", @"Evdeza Assist\CXPluginExeInstaller", log);
                }

                if (resStatus)
                {
                    // Token and DC are written only when non-empty, so an empty value leaves any
                    // value from an earlier install in place. Their write results are discarded
                    // and do not change resStatus.
                    if (!string.IsNullOrEmpty(cxp_token))
                    {
                        _ = CRegUtils.RegCreateKey(rootKey, basePath + Globals.CXP_INFO_EXE, Globals.CXP_TOKEN, cxp_token, log);
                    }
                    if (!string.IsNullOrEmpty(dc))
                    {
                        _ = CRegUtils.RegCreateKey(rootKey, basePath + Globals.CXP_INFO_EXE, Globals.DC, dc, log);
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return resStatus;
        }
        private bool CheckIfCustomerpluginAlreadyInstalled(string reg_path)
        {
            bool check_app_install = false;
            try
            {
                // Checks HKLM with the caller's path; a true result makes InitAppConfig refuse the
                // install.
                check_app_install = CRegUtils.RegCheckPathExists(HKMODE.HKLM, reg_path, log);
                if (check_app_install)
                {
                    // Records a custom APP error with its message and code 1224 so the caller can
                    // report why the install was refused.
                    CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.CUSTOM_ERROR, "APP", "Another version of Evdeza Assist Customer plugin is already installed on this device. To proceed, please manually uninstall the existing version and try again.", 1224);
                }
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            // An exception during the check leaves false, so the install goes ahead as if no
            // machine-wide entry existed.
            return check_app_install;
        }
        public bool CreateSchedulerTask()
        {
            bool proceed = false;
            try
            {
                string taskName = "CustomerPluginUpdate";
                string taskDesc = "Task to update Customerplugin app";
                string taskArg = @"-app_type UPDATE -installer_type EXE";

                // Registers the task for the standard user to run the plugin exe in configPath
                // with the UPDATE arguments. InteractiveToken means it runs only while that user
                // is logged on.
                proceed = TaskScheduler.CreateSchedulerTaskForStdUser(taskName, taskDesc, Path.Combine(configPath, Globals.CX_PLUGIN_EXE_NAME), taskArg, TaskLogonType.InteractiveToken, log);
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }

            return proceed;
        }

        //This logic addresses to removing specific entries, not mentioned in the core upgrade
        public bool DeleteOldInstallerEntries()
        {
            // Stays true on every path; the outcome of the deletions is reported only through the
            // log and the error handler.
            bool status = true;
            try
            {
                var rootKey = HKMODE.HKU | HKMODE.DoNotCheckOsBitForDefault | HKMODE.DoNotCheckCurrentProcessBitForDefault;
                string path = Utils.GetCurrentSID(log) + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdeza Assist Customer Plugin";
                // Removes the older uninstall key and its subkeys; its name lacks the " - "
                // separator used by UpdateUninstallDetailsInRegistry, and the result is not
                // checked.
                CRegUtils.RegDelSubKeyTree(rootKey, path, log);

                // Uses the same Desktop lookup and fallback as CreateDesktopShortCut, to find
                // where the old shortcut was placed.
                path = Utils.GetCurrentSID(log) + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
                string keyName = "Desktop";
                string desktopPath = CRegUtils.RegReadKey(rootKey, path, keyName, log);
                if (string.IsNullOrEmpty(desktopPath))
                {
                    desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                // Deletes the shortcut under its earlier name in that folder; the result is
                // discarded.
                _ = Utils.DeleteFiles(Path.Combine(desktopPath, "Evdeza Assist - Evdeza Assist Customer Plugin"), log);
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return status;
        }
        private string ConstructWebserverNameFromDc()
        {
            string webServerName = "";
            try
            {
                // With no config loaded, the code defaults to "com", which the final else branch
                // turns into the default host ending in ".com".
                string dc = "com";
                if(CXPluginConf != null)
                {
                    dc = CXPluginConf.GetDc();
                }
                // Any code containing "assist" is treated as a host prefix and gets the local
                // domain appended. This test comes first, so it wins over the exact matches below.
                if (dc.Contains("assist"))
                {
                    webServerName = dc + ".localzoho.com";
                }
                else if (dc == "ca")
                {
                    webServerName = "assist.zohocloud.ca";
                }
                else if (dc == "pre")
                {
                    webServerName = "preassist.evdeza.com";
                }
                else if (dc == "stage")
                {
                    webServerName = "stageassist.evdeza.com";
                }
                else if (dc == "lab")
                {
                    webServerName = "assistlab.evdeza.com";
                }
                else if (dc == "au")
                {
                    webServerName = "assist.evdeza.com.au";
                }
                else if (dc == "cn")
                {
                    webServerName = "assist.evdeza.com.cn";
                }
                else if (dc == "inec")
                {
                    webServerName = "assist.zohohq.in";
                }
                else
                {
                    // Any other code becomes the top-level domain of the default host, e.g. "eu"
                    // gives the default host ending in ".eu".
                    webServerName = "assist.evdeza." + dc;
                }

                log?.Debug($"Webservername: {webServerName}");
            }
            catch (Exception ex)
            {
                log?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            // Stays empty if an exception was caught, and callers then receive an empty host name.
            return webServerName;
        }
        
    }
}
