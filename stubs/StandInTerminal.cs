// Stand-in for a consumption terminal on USB HID (the real terminal is not part of this
// repository). It holds the trade records that a caller adds and the terminal's settings, reads
// the command frames that MachineContract and GoodsMachineContract build (layout in the comment at
// the top of MachineContract.cs) from the output reports written to the stream that Open returns,
// checks their address and checksum, changes its state as they say, and answers with input
// reports: a 64-byte reply head, then the fetched 16-byte records, four to a report.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FENLAVIA.Hardware.SDK.Core.Extension;

namespace Stubs
{
    public class StandInTerminal
    {
        private readonly List<byte[]> _records = new List<byte[]>();
        private readonly List<byte> _frame = new List<byte>();
        private readonly BlockingCollection<byte[]> _replies = new BlockingCollection<byte[]>();
        private int _lastBatch;

        public StandInTerminal(int address = 1)
        {
            Address = address;
        }

        public int Address { get; }

        public int RecordCount => _records.Count;

        /// <summary>
        /// 商品表：编号 → (名称, 单价)
        /// </summary>
        public Dictionary<int, Tuple<string, decimal>> Goods { get; } = new Dictionary<int, Tuple<string, decimal>>();

        public int GoodsStart { get; private set; }

        public int GoodsEnd { get; private set; }

        public string TicketHead { get; private set; }

        public string WifiName { get; private set; }

        public string WifiPassword { get; private set; }

        public bool KeyEnabled { get; private set; } = true;

        public bool SpeechEnabled { get; private set; } = true;

        public string MenuPassword { get; private set; }

        public string OnlinePassword { get; private set; }

        public int Sector { get; private set; }

        /// <summary>
        /// 增加一条交易记录
        /// </summary>
        public void AddRecord(int id, decimal amount, int payTimes, int pattern)
        {
            var record = new List<byte>();
            record.AddRange(id.ToBytes(3));
            record.AddRange(amount.ToBytes(2, 3));
            record.AddRange(payTimes.ToBytes(2));
            record.Add((byte)pattern);
            _records.Add(record.PadRight(16).ToArray());
        }

        /// <summary>
        /// 打开HID报告流
        /// </summary>
        public Stream Open()
        {
            return new ReportStream(this);
        }

        private void Receive(byte[] report)
        {
            if (_frame.Count == 0 && report[0] != 0x7E && report[0] != 0x7D)
            {
                return;
            }
            _frame.AddRange(report);
            var length = 9 + _frame.Skip(6).Take(2).ToInt32();
            if (_frame.Count < length)
            {
                return;
            }
            var frame = _frame.Take(length).ToList();
            _frame.Clear();
            if (frame[1] != Address || frame.Take(length - 1).CheckSum() != frame[length - 1])
            {
                return; // 不是给这台设备的命令，不回复
            }
            var inline = new List<byte>();
            var records = new List<byte[]>();
            var parameters = frame.GetRange(8, length - 9);
            var ok = frame[0] == 0x7D ? SetGoodsMachine(frame[5], parameters) : Execute(frame[5], parameters, inline, records);

            var head = new byte[64];
            new byte[] { 0x5A, 0xA5, 0x5A, frame[5], (byte)(ok ? 0 : 1) }.CopyTo(head, 0);
            records.Count.ToBytes(2).ToArray().CopyTo(head, 5);
            frame.GetRange(2, 2).CopyTo(head, 7);
            records.Count.ToBytes(2).ToArray().CopyTo(head, 9);
            head[11] = (byte)inline.Count;
            inline.CopyTo(head, 12);
            _replies.Add(head);
            for (var i = 0; i < records.Count; i += 4)
            {
                _replies.Add(records.Skip(i).Take(4).SelectMany(r => r).PadRight(64).ToArray());
            }
        }

        private bool Execute(byte command, List<byte> p, List<byte> inline, List<byte[]> records)
        {
            switch (command)
            {
                case 0x03: // 记录条数
                    inline.AddRange(_records.Count.ToBytes(2));
                    return true;
                case 0x04: // 获取记录
                    records.AddRange(_records.Take(16));
                    _lastBatch = records.Count;
                    return true;
                case 0x05: // 删除记录
                    _records.RemoveRange(0, Math.Min(p.Count == 0 ? _lastBatch : p.ToInt32(), _records.Count));
                    _lastBatch = 0;
                    return true;
                case 0x07: // 设置
                    switch (p[0])
                    {
                        case 0x0F: KeyEnabled = p[1] == 1; return true;
                        case 0x10: SpeechEnabled = p[1] == 1; return true;
                        case 0x12:
                            MenuPassword = string.Concat(p.GetRange(1, 4));
                            OnlinePassword = string.Concat(p.GetRange(5, 4));
                            return true;
                        case 0x17: Sector = p[1]; return true;
                    }
                    return false;
                case 0x0E: // 商品
                    switch (p[0])
                    {
                        case 0x01:
                            if (p.Count % 18 != 0)
                            {
                                return false; // 每条商品18字节
                            }
                            for (var i = 0; i < p.Count; i += 18)
                            {
                                SetGoods(p.GetRange(i + 1, 16));
                            }
                            return true;
                        case 0x02: return SetGoodsRange(p.GetRange(1, 4));
                        case 0x03: TicketHead = Text(p.GetRange(1, 17)); return true;
                    }
                    return false;
                case 0x0F: // WiFi
                    switch (p[0])
                    {
                        case 0x01: WifiName = Text(p.GetRange(1, 16)); return true;
                        case 0x02: WifiPassword = Text(p.GetRange(1, 16)); return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        private bool SetGoodsMachine(byte command, List<byte> p)
        {
            switch (command)
            {
                case 0x01:
                    if (p.Count != 18)
                    {
                        return false; // 商品18字节
                    }
                    SetGoods(p.GetRange(0, 16));
                    return true;
                case 0x02: return SetGoodsRange(p);
                case 0x04: TicketHead = Text(p.GetRange(0, 18)); return true;
                default: return false;
            }
        }

        /// <summary>
        /// 编号2字节、名称12字节、单价2字节；名称与单价全为FF时删除商品
        /// </summary>
        private void SetGoods(List<byte> goods)
        {
            var id = goods.GetRange(0, 2).ToInt32();
            if (goods.Skip(2).All(b => b == 0xFF))
            {
                Goods.Remove(id);
                return;
            }
            Goods[id] = Tuple.Create(Text(goods.GetRange(2, 12)), goods.GetRange(14, 2).ToDecimal(2));
        }

        private bool SetGoodsRange(List<byte> range)
        {
            GoodsStart = range.GetRange(0, 2).ToInt32();
            GoodsEnd = range.GetRange(2, 2).ToInt32();
            return true;
        }

        private static string Text(List<byte> bytes)
        {
            return Encoding.Default.GetString(bytes.ToArray()).TrimEnd('\0');
        }

        /// <summary>
        /// HID报告流：每个报告1字节报告ID与64字节数据
        /// </summary>
        private class ReportStream : Stream
        {
            private readonly StandInTerminal _terminal;

            public ReportStream(StandInTerminal terminal)
            {
                _terminal = terminal;
            }

            /// <summary>
            /// Ignores count and always writes 65 bytes at offset, a zero report ID then the
            /// 64-byte report, whereas a Stream's Read returns at most count bytes; it also waits
            /// without limit for a queued reply, as TryTake with timeout -1 does.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                byte[] report;
                if (!_terminal._replies.TryTake(out report, -1))
                {
                    return 0;
                }
                buffer[offset] = 0;
                report.CopyTo(buffer, offset + 1);
                return 65;
            }

            /// <summary>
            /// Ignores count and forwards the 64 bytes after the report-ID byte at offset, whereas
            /// a Stream's Write takes exactly count bytes; a shorter buffer gives a shorter report.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                _terminal.Receive(buffer.Skip(offset + 1).Take(64).ToArray());
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
