/*
 * Exchanges command frames with a device over an open HID report stream, where each report is a
 * report-ID byte plus 64 data bytes. A background thread started by the constructor reads reports,
 * strips the ID byte, raises DataReceived with the 64 bytes and queues them. Execute, serialized
 * by _locker, drains stale queued reports, writes the frame, then takes the reply head and the
 * record reports from that queue.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace RenroDex.API.Device
{
    /// <summary>
    /// USB HID 通讯：每个报告为1字节报告ID与64字节数据
    /// </summary>
    public class UsbHidCommunication : ICommunication
    {
        internal const int ReportLength = 64;

        private readonly Stream _stream;
        private readonly int _timeOut;
        private readonly BlockingCollection<byte[]> _reports = new BlockingCollection<byte[]>();
        private readonly object _locker = new object();

        public event EventHandler<DataEventArgs> DataReceived;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="stream">已打开的HID设备报告流</param>
        /// <param name="timeOut">等待回复的超时(毫秒)</param>
        public UsbHidCommunication(Stream stream, int timeOut = 3000)
        {
            _stream = stream;
            _timeOut = timeOut;
            new Thread(ReadReports) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 后台读取报告
        /// </summary>
        private void ReadReports()
        {
            var buffer = new byte[ReportLength + 1];
            try
            {
                // The thread stops when a read returns 0 or the stream throws IOException or
                // ObjectDisposedException; after that Execute times out.
                while (_stream.Read(buffer, 0, buffer.Length) > 0)
                {
                    var report = buffer.Skip(1).Take(ReportLength).ToArray();
                    var handler = DataReceived;
                    if (handler != null)
                    {
                        handler(this, new DataEventArgs(report, ReportLength));
                    }
                    _reports.Add(report);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// 发送命令并等待回复：回复头及其后的记录
        /// </summary>
        public CommandResult Execute(IMessage command)
        {
            lock (_locker)
            {
                byte[] stale;
                // Drops reports left from an earlier exchange so the first report taken below is
                // this command's head.
                while (_reports.TryTake(out stale))
                {
                }

                var frame = command.MessageCharArray;
                // Each report carries report ID 0 at index 0, and the last chunk is zero-filled
                // past the frame's end.
                for (var i = 0; i < frame.Length; i += ReportLength)
                {
                    var report = new byte[ReportLength + 1];
                    Array.Copy(frame, i, report, 1, Math.Min(ReportLength, frame.Length - i));
                    _stream.Write(report, 0, report.Length);
                }

                var head = TakeReport();
                var returnParameters = head.Skip(12).Take(head[11]).ToList();
                // The total is the head's own return data plus 16 bytes per record. With head[11]
                // 0 and 6 records that is 96 bytes, which takes two more reports (128 bytes) and
                // is trimmed to 96.
                var length = head[11] + head.Skip(5).Take(2).ToInt32() * 16;
                while (returnParameters.Count < length)
                {
                    returnParameters.AddRange(TakeReport());
                }
                // Success means result byte 4 is 0; each TakeReport waits up to the timeout and
                // throws TimeoutException when nothing arrives.
                return new CommandResult(head[4] == 0, returnParameters.GetRange(0, length));
            }
        }

        private byte[] TakeReport()
        {
            byte[] report;
            if (!_reports.TryTake(out report, _timeOut))
            {
                throw new TimeoutException("响应超时");
            }
            return report;
        }
    }
}
