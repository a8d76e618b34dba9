/*
 * Sends GET requests with HttpWebRequest. CreateRequest builds each request with a fixed timeout.
 * Get reads the reply body as text, and DownloadFile streams the body into a file. Both catch
 * every exception and pass it to LogException, which logs it and records it in the shared
 * CErrorHandler. They report failure by returning null or false instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;

namespace CSharpUtils.Connection
{
    //plain HTTP(S) GET requests of the update service
    internal class CHttpConnection
    {
        /// <summary>
        /// Applied as HttpWebRequest.Timeout, which limits getting the response. Reading the body
        /// is bounded separately by ReadWriteTimeout, which is left at its default.
        /// </summary>
        private const int TIMEOUT_MS = 30000;

        private static HttpWebRequest CreateRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = TIMEOUT_MS;
            return request;
        }

        //body of the reply, null on a failed request
        public static string Get(string url, ILogger logger = null)
        {
            try
            {
                // GetResponse throws WebException both for failed connections and for error status
                // codes such as 404, so those replies end in the catch and Get returns null.
                using (var response = (HttpWebResponse)CreateRequest(url).GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    logger?.Info($"GET {url} - status:{(int)response.StatusCode}");
                    return reader.ReadToEnd();
                }
            }
            catch (Exception exp)
            {
                LogException(exp, logger);
            }
            return null;
        }

        //saves the reply body to filePath
        public static bool DownloadFile(string url, string filePath, ILogger logger = null)
        {
            try
            {
                using (var response = CreateRequest(url).GetResponse())
                using (var stream = response.GetResponseStream())
                using (var file = File.Create(filePath))
                {
                    // The whole body streams into the file, which File.Create has created or
                    // emptied first.
                    stream.CopyTo(file);
                }
                logger?.Info($"Downloaded {url} to {filePath}");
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
            // WebException failures are recorded as HTTP_ERROR and any other exception as
            // WIN_ERROR, so callers can tell network failures from local ones.
            CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(exp is WebException ? CErrorHandler.ERRORCODE_TYPE.HTTP_ERROR : CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), exp.Message);
        }
    }
}
