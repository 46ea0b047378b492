using log4net;

// log4net.config beside the running exe sets where and how the log is written.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]

namespace jp.co.obronex.clientApp.foundation.logger
{
    public class Logger
    {
        public const string EXCEPTION_DETECTED = "[Exception detected]";

        public const string NOT_FOUND = "[Not Found]";

        public const string DUPLICATE = "[Duplicate]";

        /// <summary>
        /// DeclaringType resolves to Logger, so all callers share one log channel.
        /// </summary>
        public static readonly ILog Output = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
