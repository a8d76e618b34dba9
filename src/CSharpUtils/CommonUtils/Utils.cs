using System;
using System.IO;
using System.Security.Principal;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;

namespace CSharpUtils.CommonUtils
{
    internal class Utils
    {
        //local application data folder of the current user
        public static string GetLocalAppDataPath(ILogger logger = null)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            logger?.Debug($"LocalAppData: {path}");
            return path;
        }

        //SID of the current user, the name of the user's hive under HKEY_USERS
        public static string GetCurrentSID(ILogger logger = null)
        {
            string sid = "";
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    try
                    {
                        sid = identity.User.Value;
                    }
                    catch (NotImplementedException)
                    {
                        //Mono gives no SID; its token is the numeric uid, named in the Unix user SID form
                        sid = "S-1-22-1-" + identity.Token.ToInt64();
                    }
                }
            }
            catch (Exception exp)
            {
                logger?.Fatal($"Exception occurred msg:{exp.Message} - exc:{exp} - inn_exc:{(exp.InnerException != null ? exp.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), exp.Message);
            }
            return sid;
        }

        //deletes the file or the folder with its content at the path
        public static bool DeleteFiles(string path, ILogger logger = null)
        {
            bool isDeleted = false;
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
                isDeleted = true;
                logger?.Info($"DeleteFiles - path:{path}");
            }
            catch (Exception exp)
            {
                logger?.Error($"DeleteFiles failed - path:{path} - msg:{exp.Message}");
            }
            return isDeleted;
        }
    }
}
