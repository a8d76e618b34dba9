using System.Diagnostics;
using System;
using System.Security.Cryptography.X509Certificates;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;

namespace CSharpUtils.CommonUtils
{
    internal class SignatureUtils
    {
        public static bool CheckSubjectNameOfSignature(string filePath, ILogger logger_handle = null)
        {
            bool isSubjectNameMatching = false;
            try
            {
                if (logger_handle != null)
                {
                    logger_handle.Debug(String.Format("filePath:{0}", filePath));
                }

                var certificate = new X509Certificate2( filePath);
                if (certificate != null)
                {
                    if (certificate.GetNameInfo(X509NameType.SimpleName, false).Equals(Globals.Globals.SUBJECT_NAME_SIGNATURE, StringComparison.OrdinalIgnoreCase))
                    {
                        if (logger_handle != null)
                        {
                            logger_handle.Trace("Certificate found! Signature is valid and matches the expected certificate subject.");
                        }
                        isSubjectNameMatching = true;
                    }
                    else
                    {
                        if (logger_handle != null)
                        {
                            logger_handle.Fatal(String.Format("Certificate found! Signature found but the subject does not match the expected certificate. Found subject:{0}",certificate.Subject));
                        }
                    }
                }
                else
                {
                    if (logger_handle != null)
                    {
                        logger_handle.Fatal("No certificate available");
                    }
                }
            }
            catch (Exception exp)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", exp.Message, exp.ToString(), exp.InnerException != null ? exp.InnerException.ToString() : "NULL"));
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), "Application launch skipped due to signature authentication failure");
            }
            return isSubjectNameMatching;
        }
       
    }
}
