/*
 * Gathers string constants used elsewhere: download paths, URL prefixes, executable and shortcut
 * names, registry key paths and value names, and the signer name that SignatureUtils compares
 * against.
 */
namespace CSharpUtils.Globals
{
    class Globals
    {
        /// <summary>
        /// These are paths relative to a host, not full URLs.
        /// </summary>
        public static readonly string WEB_RS_ZIPDOWNLOAD_PAGE_ZIP = "/agent/RemoteSupport/EvdezaMeeting.zip";
        public static readonly string WEB_RS_ZIPDOWNLOAD_PAGE_7Z = "/agent/RemoteSupport/EvdezaMeeting.7z";
        public static readonly string WEB_CX_PLUGIN_DOWNLOAD_7z = "/agent/CustomerpluginApp/CustomerpluginApplication.7z";
        public static readonly string WEB_CX_PLUGIN_DOWNLOAD_ZIP = "/agent/CustomerpluginApp/CustomerpluginApplication.zip";
        /// <summary>
        /// Both prefixes end with a dot, so a domain suffix must be appended before use.
        /// </summary>
        public static readonly string ASSIST_URL_PREFIX = "https://assist.evdeza.";
        public static readonly string JOIN_URL_PREFIX = "https://join.evdeza.";
        public static readonly string CONNECT_EXE_NAME = "Connect.exe";
        public static readonly string CX_PLUGIN_EXE_NAME = "CustomerPluginApp.exe";
        public static readonly string CX_PLUGIN_TEMP_EXE_NAME = "CustomerPluginAppTemp.exe";
        public static readonly string CUSTOMER_PLUGIN_SHORTCUT = "Evdeza Assist-CustomerPluginApp.lnk";
        /// <summary>
        /// Registry subkey paths carry no hive; the caller picks the root key.
        /// </summary>
        public static readonly string CXP_UNINSTALL_EXE = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdeza Assist - Customer Plugin";
        public static readonly string CXP_INFO_EXE = @"SOFTWARE\Evdeza Assist\CXPluginExeInstaller";
        /// <summary>
        /// The WOW6432Node segment addresses the 32-bit registry view on 64-bit Windows.
        /// </summary>
        public static readonly string CXP_INFO_MSI = @"SOFTWARE\WOW6432Node\Evdeza Assist\ZACustomerPluginApp";
        public static readonly string RS_SERVICE_CONFIG = @"SOFTWARE\Evdeza Assist\Evdeza Assist Remote support";
        public static readonly string RS_SERVER_DETAILS = "ServerDetails";
        public static readonly string RS_SERVICE_DOMAIN = "za_service_domain";
        public static readonly string CXP_ZIP_FILENAME = "CustomerpluginApplication.zip";
        /// <summary>
        /// This key contains "token", so GlobalConf masks its value whenever it is logged.
        /// </summary>
        public static readonly string CXP_TOKEN = "cxp_token";
        public static readonly string DC = "dc";
        public static readonly string LAST_UPDATE_CONTACT_TIME = "last_update_contact_Time";
        /// <summary>
        /// Compared, ignoring case, with the signer certificate's simple name in
        /// CheckSubjectNameOfSignature.
        /// </summary>
        public static readonly string SUBJECT_NAME_SIGNATURE = "EVDEZA Corporation Private Limited";
    }
}
