/*
 * Routes logging calls through a replaceable ILoger, falling back to DefaultLoger when none is
 * set. DefaultLoger echoes errors and info to the console. On first use it tries to load log4net
 * by reflection from the application directory, configure it from log4net.config or
 * log4net.Default.config, and get a named logger; later calls forward to that logger's ErrorFormat
 * or InfoFormat. If that setup fails, it stops trying and writes to the console only.
 * CreateDefaultConfiguration writes log4net.Default.config, which sends the named logger's output
 * to daily rolling files, unless that file already exists.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using System;
using System.IO;
using System.Reflection;

namespace FENLAVIA.Hardware.SDK.Core
{
    /// <summary>
    /// 日志管理器
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// 日志记录器
        /// </summary>
        public static ILoger Loger { get; set; }

        /// <summary>
        /// 创建log4net日志的默认配置文件
        /// </summary>
        /// <param name="loggerName">logger的名称</param>
        public static void CreateDefaultConfiguration(string loggerName = null)
        {
            // Fills Loger with the shared default if none was set; a Loger assigned later replaces
            // it for the calls that follow.
            Loger = Loger ?? defaultLoger;
            Loger.CreateDefaultConfiguration(loggerName);
        }

        /// <summary>
        /// debug
        /// </summary>
        public static void DebugFormat(string format, params object[] log)
        {
            Loger = Loger ?? defaultLoger;
            Loger.DebugFormat(format, log);
        }
        /// <summary>
        /// error
        /// </summary>
        public static void ErrorFormat(string format, params object[] log)
        {
            Loger = Loger ?? defaultLoger;
            Loger.ErrorFormat(format, log);
        }
        /// <summary>
        /// info
        /// </summary>
        public static void InfoFormat(string format, params object[] log)
        {
            Loger = Loger ?? defaultLoger;
            Loger.InfoFormat(format, log);
        }
        /// <summary>
        /// 默认日志输出
        /// </summary>
        private static ILoger defaultLoger = new DefaultLoger();
    }

    /// <summary>
    /// 默认日志输出
    /// </summary>
    public class DefaultLoger : ILoger
    {
        /// <summary>
        /// 日志
        /// </summary>
        public object Logger;

        /// <summary>
        /// Starts as the application domain's friendly name, and CreateDefaultConfiguration can
        /// replace it with a non-blank name. It is both the logger name asked from log4net and the
        /// name written into the generated config.
        /// </summary>
        private string _loggerName = AppDomain.CurrentDomain.FriendlyName;
        /// <summary>
        /// Lock object around the log4net setup.
        /// </summary>
        private readonly object Key = new object();
        /// <summary>
        /// Cleared after a failed setup, so later calls skip loading and use the console alone.
        /// </summary>
        private bool hasLogger = true;

        /// <summary>
        /// Folder searched for log4net.dll and its config files, and where the default config is
        /// written: the private bin path when the domain has one, else the base directory.
        /// </summary>
        private readonly string LoggerDirectory = AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// 初始化Logger
        /// </summary>
        private object GetLogger()
        {
            // Runs the reflection setup only while no logger is stored and no earlier attempt has
            // failed.
            if (Logger == null && hasLogger)
            {
                lock (Key)
                {
                    try
                    {
                        // Any failure from here to the GetLogger call lands in the catch, which
                        // turns off further attempts.
                        Assembly.LoadFile(Path.Combine(LoggerDirectory, "log4net.dll"));

                        var configPath = Path.Combine(LoggerDirectory, "log4net.config");

                        // A log4net.config in the folder wins; otherwise the file written by
                        // CreateDefaultConfiguration is used.
                        if (!File.Exists(configPath))
                        {
                            configPath = Path.Combine(LoggerDirectory, "log4net.Default.config");
                        }

                        Console.WriteLine(string.Format("应用程序{0}的日志配置文件目录:{1}", _loggerName, configPath));
                        FileInfo fileInfo = new FileInfo(configPath);
                        Assembly assembly = Assembly.Load("log4net");
                        Type configurator = assembly.GetType("log4net.Config.XmlConfigurator");
                        // Calls log4net's XmlConfigurator.Configure(FileInfo) and
                        // LogManager.GetLogger(string) through reflection, matching those exact
                        // overloads.
                        MethodInfo configure = configurator.GetMethod("Configure", new Type[] { typeof(FileInfo) });
                        configure.Invoke(null, new object[] { fileInfo });
                        Type manager = assembly.GetType("log4net.LogManager");
                        MethodInfo getLogger = manager.GetMethod("GetLogger", new Type[] { typeof(string) });
                        Logger = getLogger.Invoke(null, new object[] { _loggerName });
                    }
                    catch (Exception)
                    {
                        hasLogger = false;
                        return null;
                    }
                }
            }
            return Logger;
        }

        void ILoger.DebugFormat(string format, params object[] log)
        {
        }

        void ILoger.ErrorFormat(string format, params object[] log)
        {
            // The console line is written first and whether or not log4net is available, with
            // "Error:" put in front of the format before formatting.
            Console.WriteLine(string.Format("Error:" + format, log));
            // The stored logger is reused; otherwise GetLogger attempts the setup, and it yields
            // null once a setup has failed.
            var logger = Logger ?? GetLogger();
            if (!logger.IsNull())
            {
                var type = logger.GetType();
                // ErrorFormat is looked up by name on the logger's runtime type and invoked with
                // the format and the argument array.
                type.InvokeMember("ErrorFormat", BindingFlags.InvokeMethod, null, logger, new object[] { format, log });
            }

        }

        void ILoger.InfoFormat(string format, params object[] log)
        {
            // Follows the same path as ErrorFormat, with an "Info:" console prefix and log4net's
            // InfoFormat.
            Console.WriteLine(string.Format("Info:" + format, log));
            var logger = Logger ?? GetLogger();
            if (!logger.IsNull())
            {
                var type = logger.GetType();
                type.InvokeMember("InfoFormat", BindingFlags.InvokeMethod, null, logger, new object[] { format, log });
            }
        }

        void ILoger.CreateDefaultConfiguration(string loggerName)
        {
            // A null or blank name keeps the current logger name.
            if (!string.IsNullOrWhiteSpace(loggerName))
            {
                _loggerName = loggerName;
            }
            // The config defines one logger with the current name at level ALL. It writes through
            // a RollingFileAppender to Logs\Log_ with a yyyyMMdd'.txt' date suffix, which gives
            // one file per day.
            string content =
            "\r\n                                        <configuration>" +
            "\r\n                                            <configSections>" +
            "\r\n                                                <section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" />" +
            "\r\n                                            </configSections>" +
            "\r\n                                            <log4net>" +
            "\r\n                                                <logger name = \"" + _loggerName + "\" > " +
            "\r\n                                                    <level value = \"ALL\"/>  " +
            "\r\n                                                    <appender-ref ref= \"DefaultAppender\"/>    " +
            "\r\n                                                </logger>    " +
            "\r\n                                                <appender name =\"DefaultAppender\" type = \"log4net.Appender.RollingFileAppender\" >       " +
            "\r\n                                                    <file value =\"Logs\\Log_\"/>        " +
            "\r\n                                                    <appendToFile value =\"true\"/>         " +
            "\r\n                                                    <rollingStyle value =\"Date\" />          " +
            "\r\n                                                    <datePattern value = \"yyyyMMdd'.txt'\" />           " +
            "\r\n                                                    <staticLogFileName value = \"false\" />            " +
            "\r\n                                                    <layout type = \"log4net.Layout.PatternLayout\" >             " +
            "\r\n                                                        <conversionPattern value = \"%date [%thread] %-5level %logger [%property{NDC}] - %message%newline\" />              " +
            "\r\n                                                    </layout>              " +
            "\r\n                                                </appender>              " +
            "\r\n                                            </log4net>" +
            "\r\n                                        </configuration>";
            string defaultLogPath = Path.Combine(LoggerDirectory, "log4net.Default.config");
            // An existing default config is never overwritten, so a name change made after the
            // file exists does not reach it.
            if (!File.Exists(defaultLogPath))
                File.WriteAllText(defaultLogPath, content);
        }
    }
}
