/*
 * Wraps one log4net logger named "logerror": SetLog4NetConfiguration loads the XML config from the
 * conf folder under the application base directory, and Add then writes messages at info level.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace LanmeDex.SuperbotMini.BiSaiBan
{
    public class Logger
    {
        /// <summary>
        /// Built by plain concatenation, so it depends on BaseDirectory ending with a separator, as
        /// it normally does.
        /// </summary>
        private static readonly string LOG_CONFIG_PATH = AppDomain.CurrentDomain.BaseDirectory + "conf\\log4net.config";
        private static readonly ILog loginfo = LogManager.GetLogger("logerror");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(string info)
        {
            if (loginfo.IsInfoEnabled)
                loginfo.Info(info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetLog4NetConfiguration()
        {
            // Using Configuration file
            XmlConfigurator.Configure(new FileInfo(LOG_CONFIG_PATH));
        }
    }
}
