/*
 * Checks a signed file in two ways before accepting it: WinVerifyTrust must report success for its
 * Authenticode signature, and the signer certificate's simple name must equal
 * Globals.SUBJECT_NAME_SIGNATURE, ignoring case. VerifySignatureTrust builds the WinTrust
 * structures by hand in unmanaged memory and throws on any non-zero result.
 * CheckSubjectNameOfSignature loads the signer certificate, calls that check, and compares the
 * name. It turns every exception into a false result plus an entry in the CErrorHandler singleton.
 */
using System.Diagnostics;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;

namespace CSharpUtils.CommonUtils
{
    internal class SignatureUtils
    {
        /// <summary>
        /// The Unicode char set marshals pcwszFilePath as a wide string, which the native
        /// wide-string field expects. Field order must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The layout must match the native structure field for field; cbStruct tells the API how
        /// large the passed structure is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        //WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// WinVerifyTrust returns zero on success and an error code otherwise; the GUID selects the
        /// generic verify policy.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        //throws unless the file's signature is intact and chains to a trusted root
        private static void VerifySignatureTrust(string filePath)
        {
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = filePath };
            // WINTRUST_DATA.pFile needs a pointer, so the file-info struct is copied into
            // unmanaged memory. StructureToPtr also allocates a native copy of the path string.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                //no UI, whole file, no revocation check
                var data = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                // With no window handle and dwStateAction left at zero, no state handle is kept,
                // so no second close call is needed.
                int result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                if (result != 0)
                {
                    // The failing code becomes the exception's HResult, which the caller's catch
                    // records.
                    throw new CryptographicException(result);
                }
            }
            finally
            {
                // DestroyStructure frees the native path string created by StructureToPtr. It must
                // run before FreeHGlobal releases the block that points to that string.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// Returns true only when the certificate loads, the trust check passes and the subject
        /// name matches. It never throws, so callers check just the bool and the error singleton.
        /// </summary>
        public static bool CheckSubjectNameOfSignature(string filePath, ILogger logger_handle = null)
        {
            bool isSubjectNameMatching = false;
            try
            {
                if (logger_handle != null)
                {
                    logger_handle.Debug(String.Format("filePath:{0}", filePath));
                }

                // Loads the signer certificate from the file's signature. An unsigned file throws
                // here and ends in the catch with false.
                var certificate = new X509Certificate2( filePath);
                // Runs before the name comparison, so a failed trust check throws and a matching
                // name alone never yields true.
                VerifySignatureTrust(filePath);
                if (certificate != null)
                {
                    // SimpleName with false reads the subject rather than the issuer; the
                    // comparison ignores case.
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
                // Records WIN_ERROR with the exception's type name; the code falls back to the
                // default -1.
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), "Application launch skipped due to signature authentication failure");
            }
            return isSubjectNameMatching;
        }
       
    }
}
