/*
 * Asks the update service which component to install, then installs it. GetServiceDomainOrDefault
 * picks the host from the registry, or else a default. FetchCheckUpdateDetailsForCustomerPlugin
 * sends a GET with the given parameters to the check-update path, parses the JSON reply and makes
 * its download URL absolute. ParseAndDownloadComponentFromCheckUpdateRes downloads that URL as a
 * zip, compares its SHA-256 with the reply's checksum when one is given, and extracts it. Each
 * step returns false on failure so the caller can stop there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using CSharpUtils.Connection;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.JsonResponses;
using CSharpUtils.RegUtils;
using Newtonsoft.Json;

namespace CSharpUtils.WebUtils
{
    internal class CWebUtils
    {
        public static readonly string CHECK_UPDATE_PATH = "/agent/CustomerpluginApp/checkupdate";

        //the service domain configured in the registry, else defaultHost
        public static string GetServiceDomainOrDefault(string defaultHost, string token, ILogger logger = null)
        {
            // Reads a value under HKLM from the key Globals names for server details. RegReadKey
            // gives "" when the key or the value is missing, which selects the default.
            string domain = CRegUtils.RegReadKey(HKMODE.HKLM, Globals.Globals.RS_SERVICE_CONFIG + @"\" + Globals.Globals.RS_SERVER_DETAILS, Globals.Globals.RS_SERVICE_DOMAIN, logger);
            // Only whether a token was given is logged, never its value, and the token is used
            // nowhere else here.
            logger?.Info($"GetServiceDomainOrDefault - configured:{domain} - default:{defaultHost} - token set:{!string.IsNullOrEmpty(token)}");
            return string.IsNullOrEmpty(domain) ? defaultHost : domain;
        }

        //a host is reached over https; a value that names its scheme is taken as it is
        private static string GetBaseUrl(string host)
        {
            return (host.Contains("://") ? host : "https://" + host).TrimEnd('/');
        }

        public static bool FetchCheckUpdateDetailsForCustomerPlugin(string host, Dictionary<string, string> paramMap, out CheckUpdateRootObject rootObject, ILogger logger = null)
        {
            rootObject = null;
            try
            {
                // Keys and values are URL-encoded and joined with &, so {os: windows} gives
                // "os=windows". An empty map leaves a bare "?" at the end of the URL.
                string query = string.Join("&", paramMap.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)));
                string reply = CHttpConnection.Get(GetBaseUrl(host) + CHECK_UPDATE_PATH + "?" + query, logger);
                // Get returns null after logging and recording its own failure, so nothing more is
                // logged here. An empty body also counts as failure.
                if (string.IsNullOrEmpty(reply))
                {
                    return false;
                }
                // Text that is not JSON throws and ends in the catch. The JSON literal null
                // deserializes to null and is caught by the check below.
                rootObject = JsonConvert.DeserializeObject<CheckUpdateRootObject>(reply);
                if (rootObject == null || string.IsNullOrEmpty(rootObject.DownloadUrl))
                {
                    logger?.Error($"Check update reply names no component: {reply}");
                    rootObject = null;
                    return false;
                }
                if (!rootObject.DownloadUrl.Contains("://"))
                {
                    rootObject.DownloadUrl = GetBaseUrl(host) + rootObject.DownloadUrl;
                }
                logger?.Info($"Check update - version:{rootObject.Version} - url:{rootObject.DownloadUrl}");
                return true;
            }
            catch (Exception exp)
            {
                LogException(exp, logger);
            }
            return false;
        }

        //downloads the component to installPath\fileName, checks it and extracts it into installPath
        public static bool ParseAndDownloadComponentFromCheckUpdateRes(CheckUpdateRootObject rootObject, string fileName, string installPath, ILogger logger = null)
        {
            try
            {
                string zipPath = Path.Combine(installPath, fileName);
                // A null reply stops before any download. installPath must already exist, since
                // File.Create inside DownloadFile does not create folders.
                if (rootObject == null || !CHttpConnection.DownloadFile(rootObject.DownloadUrl, zipPath, logger))
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(rootObject.Checksum))
                {
                    string checksum;
                    using (var sha = SHA256.Create())
                    using (var file = File.OpenRead(zipPath))
                    {
                        // BitConverter gives "AB-CD-..." in upper case; dropping the dashes leaves
                        // 64 hex chars, which are compared with the reply's value ignoring case.
                        checksum = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                    }
                    if (!checksum.Equals(rootObject.Checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        // On a mismatch the zip stays on disk and nothing is extracted.
                        logger?.Error($"Checksum mismatch - expected:{rootObject.Checksum} - found:{checksum}");
                        return false;
                    }
                }
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(installPath, entry.FullName));
                        // Entry names ending in "/" are folder entries; they only create that
                        // folder and extract nothing.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // The parent folder is created first because a file entry need not follow
                        // its folder entry. Files left by an earlier install are overwritten.
                        entry.ExtractToFile(target, true);
                    }
                }
                logger?.Info($"Extracted {zipPath} into {installPath}");
                return true;
            }
            catch (Exception exp)
            {
                LogException(exp, logger);
            }
            return false;
        }

        private static void LogException(Exception exp, ILogger logger)
        {
            logger?.Fatal($"Exception occurred msg:{exp.Message} - exc:{exp} - inn_exc:{(exp.InnerException != null ? exp.InnerException.ToString() : "NULL")}");
            CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), exp.Message);
        }
    }
}
