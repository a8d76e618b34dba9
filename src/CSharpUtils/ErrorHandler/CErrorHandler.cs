/*
 * Keeps a single process-wide record of the latest error: its category, exception class name,
 * message and numeric code. It starts as SUCCESS with code 0. Catch blocks in the shown code write
 * it through setErrorCodeAndMsg, which replaces all four fields at once, so only the most recent
 * error survives.
 */
using CSharpUtils.CSLogger;

namespace CSharpUtils.ErrorHandler
{
    //error code handler
    public sealed class CErrorHandler
    {
        /// <summary>
        /// Created lazily on the first GetErrorCodeHandlerInstance call.
        /// </summary>
        private static CErrorHandler errorCodeHandler_Instance = null;
        private static readonly object padlock = new object();

        //Error Code
        private int error_code;

        //Error msg
        private string error_msg;

        //type
        public enum ERRORCODE_TYPE
        {
            WIN_ERROR = 0,
            HTTP_ERROR = 1,
            CUSTOM_ERROR = 2,
            SUCCESS = 3
        }

        private ERRORCODE_TYPE error_type;

        //class - exception type name
        private string error_class_str;

        //pvt constructor
        private CErrorHandler()
        {
            //default success
            error_type = ERRORCODE_TYPE.SUCCESS;
            // Code 0 and empty strings go with the SUCCESS type until the first error is recorded.
            error_code = 0;
            error_msg = "";
            error_class_str = "";
        }

        public int GetErrorCode()
        {
            return error_code;
        }

        public void SetErrorCode(int errorcode)
        {
            error_code = errorcode;
        }

        public string GetErrorMsg()
        {
            return error_msg;
        }

        public void SetErrorMsg(string msg)
        {
            error_msg = msg;
        }

        public string GetErrorClass()
        {
            return error_class_str;
        }

        public void SetErrorClass(string e_class)
        {
            error_class_str = e_class;
        }

        public ERRORCODE_TYPE GetErrorType()
        {
            return error_type;
        }

        public void SetErrorType(ERRORCODE_TYPE e_type)
        {
            error_type = e_type;
        }
        /// <summary>
        /// Callers that omit errorcode get -1, so a recorded error shows a non-SUCCESS type with
        /// code -1.
        /// </summary>
        public void setErrorCodeAndMsg(ERRORCODE_TYPE errortype,string error_class_str_val, string errormsg, int errorcode = -1)
        {
            error_type = errortype;
            error_class_str = error_class_str_val;
            error_msg = errormsg;
            error_code = errorcode;
        }

        public static CErrorHandler GetErrorCodeHandlerInstance()
        {
            // The lock ensures only one instance is created even if the first calls race; the
            // getters and setters take no lock.
            lock (padlock)
            {
                if (errorCodeHandler_Instance == null)
                {
                    errorCodeHandler_Instance = new CErrorHandler();
                }
                return errorCodeHandler_Instance;
            }
        }
    }
}
