/*
 * Keeps one process-wide key/value map of launch settings filled from three sources: dash-prefixed
 * command-line pairs, an ampersand-separated protocol launch string, and "key:value" lines
 * appended to the end of an executable. Keys are stored lowercased and later writes overwrite
 * earlier ones, so the order in which the InitConf overloads and ReadExeInjectedConf are called
 * decides which source wins. GetArg, SetArg and HasArg lowercase their argument the same way.
 * Values whose keys contain "token" are masked whenever they are logged, and failures go to the
 * CErrorHandler singleton instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;

namespace CSharpUtils.ConfHandler
{
    public static class GlobalConf
    {
        /// <summary>
        /// Static, so every caller in the process shares the same settings for its whole lifetime.
        /// </summary>
        private static readonly Dictionary<string, string> cmdargs_map = new Dictionary<string, string>();

        //hide values of token keys in logs
        private static string GetLogSafeValue(string key, string value)
        {
            // Matching ignores case, so "cxp_token" or "AuthToken" is logged as "****".
            if (key != null && key.ToLower().Contains("token"))
            {
                return "****";
            }
            return value;
        }

        //initialise config from command line args
        public static void InitConf(string[] args, ILogger logger = null)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // A dash argument needs a following element, and values are not skipped. For
                // {"-a","-b","x","-c"} this gives a="-b" and b="x", and "-c" is ignored.
                if (args[i].StartsWith("-") && i + 1 < args.Length)
                {
                    // TrimStart removes every leading dash, so "--Mode" and "-mode" both become
                    // "mode".
                    string arg_key = args[i].TrimStart('-').ToLower();
                    cmdargs_map[arg_key] = args[i + 1];

                    if (logger != null)
                    {
                        logger.Debug(String.Format("key:{0} Value:{1}",arg_key,GetLogSafeValue(arg_key, args[i+1])) );
                    }
                }
            }
        }

        //initialise config from protocol launch args
        public static void InitConf(string launchapp_args,  ILogger logger = null )
        {
            // Without the marker the string is ignored entirely and the map is left unchanged.
            if (launchapp_args.Contains("-LaunchAppArgs"))
            {
                // Removes the marker together with the opening quote and scheme prefix, leaving
                // only the query-style pairs.
                launchapp_args = launchapp_args.Replace("-LaunchAppArgs \"zohoassistlaunchv2://", "");
                // Drops the closing quote, so a "a=1&b=2" string with a trailing quote ends as
                // a=1&b=2.
                if (launchapp_args[launchapp_args.Length-1] == '"'){
                    launchapp_args = launchapp_args.Remove( launchapp_args.Length-1);
                }

                var split_args = launchapp_args.Split('&');
                for(int i=0;i<split_args.Length;i++)
                {
                    // Parts without "=" are skipped, so stray or empty segments add nothing.
                    if (!split_args[i].Contains("="))
                    {
                        continue;
                    }
                    // Splitting into at most two pieces keeps later "=" signs in the value:
                    // "url=a=b" gives key "url" and value "a=b".
                    var key_val = split_args[i].Split(new[] { '=' }, 2)[0];
                    var val = split_args[i].Split(new[] { '=' }, 2)[1];

                    //overwrite if key exists, add if not exits
                    cmdargs_map[key_val.ToLower()] = val;

                    if (logger != null)
                    {   
                        logger.Debug(String.Format("key:{0} Value:{1}", key_val, GetLogSafeValue(key_val, val)));
                    }
                }
            }
        }

        //determine how many trailing bytes of the exe hold the injected config
        public static int GetBytesToRead (string appFullPath, ILogger logger = null)
        {
            // This default is returned when no BytesToRead line is found or when reading or
            // parsing fails.
            int bytesToReadVal = 25;
            try
            {
                //byte to string
                byte[] exeBytes;
                using (var fs = new FileStream(appFullPath, FileMode.Open, FileAccess.Read))
                {
                     exeBytes = new byte[fs.Length];
                    fs.Read(exeBytes, 0, exeBytes.Length);
                }

                // Only the last 25 bytes, or the whole file if it is shorter, are read in this
                // first pass. A "BytesToRead:N" line must therefore fit within them.
                byte[] selectedBytes = exeBytes.Length>25?exeBytes.Skip(exeBytes.Length - 25).ToArray(): exeBytes;
                var value = Encoding.ASCII.GetString(selectedBytes);
                var conf_line_arr = value.Split('\n');
                
                var conf_value_map = new Dictionary<string, string>();
                for (int j = 0; j < conf_line_arr.Length; j++)
                {
                    if (conf_line_arr[j].Contains(":"))
                    {
                        var key = conf_line_arr[j].Split(':')[0];
                        var val = conf_line_arr[j].Split(new[] { ':' }, 2)[1];
                        if (logger != null)
                        {
                            logger.Debug(String.Format("key:{0} value:{1}", key, GetLogSafeValue(key, val)));
                        }
                        // This is a local map; nothing from this pass goes into cmdargs_map.
                        conf_value_map[key] = val;
                    }
                }

                if (conf_value_map.ContainsKey("BytesToRead"))
                {
                     // A non-numeric value throws before the assignment, so the catch records the
                     // error and 25 is kept.
                     bytesToReadVal = Convert.ToInt32(conf_value_map["BytesToRead"]);
                }
            }
            catch (Exception exp)
            {
                if (logger != null)
                {
                    logger.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", exp.Message, exp.ToString(), exp.InnerException != null ? exp.InnerException.ToString() : "NULL"));
                }

                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), exp.Message);
            }
            return bytesToReadVal;
        }

        //read config injected in exe
        public static bool ReadExeInjectedConf(string appFullPath, ILogger logger = null)
        {
            bool IsSuccess = false;
            try
            {
                if (String.IsNullOrEmpty(appFullPath))
                {
                    // With no path given, the executing assembly's own file is read.
                    appFullPath = Assembly.GetExecutingAssembly().Location;
                }

                // Two passes: the first finds N from the trailer, the second parses the last N
                // bytes. For example, a trailer ending in "BytesToRead:200" leads to parsing the
                // last 200 bytes.
                int bytesToReadVal = GetBytesToRead(appFullPath, logger);

                //byte to string
                byte[] exeBytes;
                using (var fs = new FileStream(appFullPath, FileMode.Open, FileAccess.Read))
                {
                    exeBytes = new byte[fs.Length];
                    fs.Read(exeBytes, 0, exeBytes.Length);
                }

                // If N is at least the file length, the whole file is decoded and parsed.
                byte[] selectedBytes = exeBytes.Length > bytesToReadVal ? exeBytes.Skip(exeBytes.Length - bytesToReadVal) .ToArray(): exeBytes;
                var value = Encoding.ASCII.GetString(selectedBytes);
                var conf_line_arr = value.Split('\n');

                if (logger != null)
                {
                    logger.Info(String.Format("bytesToReadVal: {0}",bytesToReadVal ));
                }

                for (int j = 0; j < conf_line_arr.Length; j++)
                {
                    if (conf_line_arr[j].Contains(":"))
                    {
                        var key = conf_line_arr[j].Split(':')[0];
                        var val = conf_line_arr[j].Split(new[] { ':' }, 2)[1];
                        if (logger != null)
                        {
                            logger.Info(String.Format("key:{0} value:{1}", key, GetLogSafeValue(key, val)));
                        }
                        // Every line with a colon is stored, including BytesToRead itself,
                        // overwriting any value from an earlier source.
                        cmdargs_map[key.ToLower()] = val;
                        // True once any pair has been stored, whether or not the expected keys are
                        // among them.
                        IsSuccess = true;
                    }
                }

               
            }
            catch (Exception exp)
            {
                if (logger != null)
                {
                    logger.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", exp.Message,exp.ToString(), exp.InnerException != null ? exp.InnerException.ToString() : "NULL"));
                }

                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), exp.Message);
            }
            return IsSuccess;
        }

        //get value for key
        public static string GetArg(string arg)
        {
            string cmd_arg = "";
            try
            {
                // A missing key throws, which the catch turns into "" plus an error entry. Call
                // HasArg first to avoid overwriting the singleton's current error.
                cmd_arg = cmdargs_map[arg.ToLower()];

            }
            catch (Exception e)
            {   
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return cmd_arg;
        }

        //overwrite or set key
        public static void SetArg(string arg, string value)
        {
            // Overwrites or adds the entry, lowercasing the key like every other writer.
            cmdargs_map[arg.ToLower()] = value;
        }
        
        public static bool HasArg(string arg)
        {
            return cmdargs_map.ContainsKey(arg.ToLower());
        }

        /// <summary>
        /// Without a logger this does nothing; token-like values stay masked.
        /// </summary>
        public static void PrintArgs(ILogger logger = null)
        {
            foreach (var kvp in cmdargs_map)
            {
                if (logger != null)
                {
                    logger.Info(String.Format("Key= {0}, Value = {1}",kvp.Key, GetLogSafeValue(kvp.Key, kvp.Value)));
                }
            }
        }

    }
}
