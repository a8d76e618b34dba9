/*
 * Lazily creates one shared object whose constructor loads the executable's injected configuration
 * into GlobalConf, and exposes the DC and cxp_token values through get and set pairs. Getters
 * return an empty string when a key is absent. Setters only overwrite keys that already exist, so
 * a missing key is never added.
 */
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;
using CSharpUtils.CommonUtils;
using CSharpUtils.ConfHandler;

namespace CustomerPlugin.Source
{
    public sealed class CXPluginConf
    {
        private static CXPluginConf instance = null;
        private static readonly object padlock = new object();
        static ILogger logger = null;

        /// <summary>
        /// The lock lets concurrent first calls build only one instance. The logger from the first
        /// call is kept, and later arguments are ignored.
        /// </summary>
        public static CXPluginConf GetInstance(ILogger ilogger = null)
        {
            // Check if an instance exists
            lock (padlock)
            {
                if (instance == null)
                {
                    logger = ilogger;
                    instance = new CXPluginConf();
                }
                return instance;
            }
        }

        private CXPluginConf()
        {
            GlobalConf.ReadExeInjectedConf("", logger);
        }

        public string GetDc()
        {
            if (GlobalConf.HasArg("DC"))
            {
                return GlobalConf.GetArg("DC");
            }
            return "";
        }

        public void SetDc(string webserver)
        {
            if (GlobalConf.HasArg("DC"))
            {
                GlobalConf.SetArg("DC", webserver);
            }
        }

        public string GetCxpToken()
        {
            if (GlobalConf.HasArg("cxp_token"))
            {
                return GlobalConf.GetArg("cxp_token");
            }
            return "";
        }

        public void SetCxpToken(string cxptoken)
        {
            if (GlobalConf.HasArg("cxp_token"))
            {
                GlobalConf.SetArg("cxp_token", cxptoken);
            }
        }
    }
}
