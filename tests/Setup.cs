/*
 * Shared test helpers. These are a module initializer that prepares encodings and the thread pool,
 * Connect for a reader holding a new card, a Frame builder for raw requests, and a logger that
 * records its lines in a list. Tests run one at a time because they share static state such as
 * LogManager.Loger and Console.Out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using FENLAVIA.Hardware.SDK.Core;
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Core.Models;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Setup
    {
        /// <summary>
        /// Runs once when the test assembly loads, before any test.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            // Registering the code page provider makes GBK available, the encoding the card name
            // fields use.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // 线程池一开始只有与核数相同的线程；接收的任务、超时的计时器和接收事件的处理各要一个
            ThreadPool.SetMinThreads(8, 8);
        }

        /// <summary>
        /// 一台连接好的替身读卡器，上面放着一张新卡
        /// </summary>
        internal static StandInReaderSender Connect(uint serialNo = 0x11223344, int timeOut = 1000)
        {
            // Each call builds its own reader and card, so tests never share card state. The
            // serial number defaults to 0x11223344 and the timeout to 1000.
            var reader = new StandInCardReader();
            reader.PutCard(new StandInCard(serialNo));
            var sender = new StandInReaderSender(reader, timeOut);
            sender.Connect();
            return sender;
        }
    }

    /// <summary>
    /// 按读卡器帧格式组好的请求（66 99, 命令, 18字节数据, 校验和）
    /// </summary>
    internal class Frame : IRequestMessage
    {
        public Frame(byte command, params byte[] body)
        {
            // The checksum covers the command and the 18 padded body bytes, but not the 66 99
            // header.
            var check = new List<byte> { command };
            check.AddRange(body.PadRight(18));
            MessageData = new List<byte> { 0x66, 0x99 };
            MessageData.AddRange(check);
            MessageData.Add(check.CardReaderCheckSum());
        }

        public List<byte> MessageData { get; }
    }

    /// <summary>
    /// 记下每一行日志的日志记录器
    /// </summary>
    internal class ListLoger : ILoger
    {
        public readonly List<string> Lines = new List<string>();
        public void CreateDefaultConfiguration(string loggerName = null) { }
        /// <summary>
        /// Every level appends its formatted line to the same list, and CreateDefaultConfiguration
        /// does nothing.
        /// </summary>
        public void DebugFormat(string format, params object[] log) => Lines.Add(string.Format(format, log));
        public void ErrorFormat(string format, params object[] log) => Lines.Add(string.Format(format, log));
        public void InfoFormat(string format, params object[] log) => Lines.Add(string.Format(format, log));
    }
}
