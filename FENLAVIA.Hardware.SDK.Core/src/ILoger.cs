/*
 * Abstraction for the logger behind LogManager: it prepares a default log4net configuration and
 * writes formatted debug, error and info messages.
 */
namespace FENLAVIA.Hardware.SDK.Core
{
    public interface ILoger
    {
        /// <summary>
        /// 创建log4net的默认配置文件
        /// </summary>
        void CreateDefaultConfiguration(string loggerName = null);
        void DebugFormat(string format, params object[] log);
        void ErrorFormat(string format, params object[] log);
        void InfoFormat(string format, params object[] log);
    }

}
