/*
 * Tests the core link layer, logging and byte conversions. The link tests drive the sender with
 * raw Frames, watch its send and receive hooks, and check reply order and timeouts; one of them
 * uses a bare Listener fed by hand. The log tests swap the static LogManager.Loger and Console.Out
 * and restore both in finally blocks, because later tests share them. The extension test pins down
 * the byte layouts the card fields use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FENLAVIA.Hardware.SDK.Core;
using FENLAVIA.Hardware.SDK.Core.DataInteraction;
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Core.Models;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;
using Xunit;

namespace Tests
{
    public class LinkTests
    {
        /// <summary>
        /// 按指定长度取出的回复
        /// </summary>
        private class Chunks : IResponseMessage
        {
            /// <summary>
            /// Body keeps only the bytes the listener hands over, cut to bodylength when a length
            /// is given.
            /// </summary>
            public List<byte> Body;
            public void BuildRespone(IEnumerable<byte> responeBody) => Body = responeBody.ToList();
            public void BuildRespone(IEnumerable<byte> responeBody, int bodylength) => Body = responeBody.Take(bodylength).ToList();
        }

        /// <summary>
        /// A Listener with no transport: CreateListener and DisposeListener do nothing, so data
        /// reaches it only through EnqueueData.
        /// </summary>
        private class ChunkListener : Listener<Chunks>
        {
            public ChunkListener() : base(200) { }
            public override void CreateListener() { }
            public override void DisposeListener() { }
        }

        [Fact]
        public void SendsRequestAndReceivesReplyThroughHooks()
        {
            var sender = Setup.Connect();
            var sent = new List<List<byte>>();
            var received = 0;
            // Each hook returns true to let the frame through. Together they record exactly one
            // request sent and one reply received.
            sender.BeforeSendDataEvent += data => { sent.Add(data); return true; };
            ((Listener<CardReaderResponseMessage>)sender.Listener).AfterReceiveDataEvent += data => { received++; return true; };

            // Command 0x06 is answered as ReadSerialNo, with ResultChecker 0 and a data body that
            // starts with the default card serial 11223344.
            var reply = (CardReaderResponseMessage)sender.Send(new Frame(0x06));

            Assert.True(sender.Connected);
            Assert.Single(sent);
            Assert.Equal(1, received);
            Assert.Equal(CardReaderMessage.Command.ReadSerialNo, reply.CommandCode);
            Assert.Equal(0, reply.ResultChecker);
            Assert.Equal("11223344", reply.DataBody.Take(4).ToHexString());

            // The beep's reply is left unread, so ResetReceiveQueue runs with a reply still
            // queued.
            sender.SendWithoutReceive(new Frame(0x02));
            Assert.Equal(1, sender.Reader.BeepCount);
            Assert.True(sender.ResetReceiveQueue());
            Assert.True(sender.Disconnect());
            Assert.False(sender.Connected);
        }

        [Fact]
        public void RepliesKeepTheirOrderThroughASlowHook()
        {
            // The longer timeout leaves room for the hook's half-second wait.
            var sender = Setup.Connect(timeOut: 2000);
            var beeped = new ManualResetEventSlim();
            // 先到的回复处理得慢：等后到的处理完，最多半秒
            ((Listener<CardReaderResponseMessage>)sender.Listener).AfterReceiveDataEvent += data =>
            {
                // In the frame layout Frame builds, byte 2 comes after the two header bytes and
                // holds the command.
                if (data.ElementAt(2) == 0x06)
                {
                    beeped.Wait(500);
                }
                beeped.Set();
                return true;
            };

            sender.SendWithoutReceive(new Frame(0x06));
            sender.SendWithoutReceive(new Frame(0x02));

            // The serial reply's handler is held up waiting, yet Receive still returns that reply
            // before the beep reply.
            Assert.Equal(CardReaderMessage.Command.ReadSerialNo, ((CardReaderResponseMessage)sender.Listener.Receive()).CommandCode);
            Assert.Equal(CardReaderMessage.Command.Beep, ((CardReaderResponseMessage)sender.Listener.Receive()).CommandCode);
        }

        [Fact]
        public void AReceiveThatTimedOutTakesNoLaterData()
        {
            var listener = new ChunkListener();
            listener.EnqueueData(new byte[] { 1, 2 });
            // Two bytes are queued where four are asked for, so the receive times out and throws
            // AggregateException.
            Assert.Contains("响应超时", Assert.Throws<AggregateException>(() => listener.Receive(4)).Message);

            listener.EnqueueData(new byte[] { 5, 6, 7, 8 });
            Thread.Sleep(20);
            // Only the four new bytes come back. The timed-out receive took none of them, and the
            // two earlier bytes are not put in front.
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, ((Chunks)listener.Receive(4)).Body);
        }

        [Fact]
        public void TimesOutWhenNothingAnswers()
        {
            var sender = Setup.Connect(timeOut: 200);
            // With the hook returning false no reply arrives, so Send throws Exception once the
            // timeout passes.
            sender.BeforeSendDataEvent += data => false;

            var ex = Assert.Throws<Exception>(() => sender.Send(new Frame(0x01)));

            Assert.Contains("响应超时", ex.Message);
        }
    }

    public class LogTests
    {
        [Fact]
        public void DefaultLogerWritesConsoleAndLog4netFile()
        {
            // Clearing the custom logger makes LogManager use its default logger.
            LogManager.Loger = null;
            LogManager.CreateDefaultConfiguration("Tests");
            var mark = Guid.NewGuid().ToString("n");
            var console = new StringWriter();
            var original = Console.Out;
            Console.SetOut(console);
            try
            {
                LogManager.InfoFormat("信息 {0}", mark);
                LogManager.ErrorFormat("错误 {0}", mark);
            }
            finally
            {
                Console.SetOut(original);
            }

            // CreateDefaultConfiguration leaves a log4net config file next to the test binaries.
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "log4net.Default.config")));
            // Console lines carry the level and a colon before the text.
            Assert.Contains("Info:信息 " + mark, console.ToString());
            Assert.Contains("Error:错误 " + mark, console.ToString());
            var logText = string.Concat(Directory.GetFiles(AppContext.BaseDirectory, "*Log_*", SearchOption.AllDirectories).Select(f =>
            {
                // FileShare.ReadWrite lets the file open while the logger may still hold it for
                // writing.
                using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }));
            // File lines hold the level, the logger name, a bracketed (null) and then the text.
            Assert.Contains("INFO  Tests [(null)] - 信息 " + mark, logText);
            Assert.Contains("ERROR Tests [(null)] - 错误 " + mark, logText);
        }

        [Fact]
        public void CallersOwnLogerTakesTheLines()
        {
            var loger = new ListLoger();
            LogManager.Loger = loger;
            try
            {
                LogManager.InfoFormat("a{0}", 1);
                LogManager.ErrorFormat("b{0}", 2);
                LogManager.DebugFormat("c{0}", 3);
            }
            finally
            {
                // The custom logger is cleared in finally, so later tests go back to the default
                // logger even if a call throws.
                LogManager.Loger = null;
            }

            // All three levels land in the same list, formatted and in call order.
            Assert.Equal(new[] { "a1", "b2", "c3" }, loger.Lines);
        }
    }

    public class ExtensionTests
    {
        [Fact]
        public void ConvertsTheCardFieldsBothWays()
        {
            // 12345.67 with two decimal places is the integer 1234567, which is 0x12D687, written
            // big-endian in four bytes.
            Assert.Equal("0012D687", 12345.67m.ToBytes(decimalPlaces: 2, totalWidth: 4).ToHexString());
            Assert.Equal(123.45m, 123.45m.ToBytes(2, 3).ToDecimal(decimalPlaces: 2));
            Assert.Equal("D370", ((ushort)0xD370).ToBytes(2).ToHexString());
            Assert.Equal("001A", ((ushort)26).ToBytes(2).ToHexString());
            // Dates are three bytes whose hex digits read as the two-digit year, the month and the
            // day.
            Assert.Equal("261218", new DateTime(2026, 12, 18).ToDateByte().ToHexString());
            Assert.Equal(new DateTime(2026, 12, 18), "261218".HexToBytes().ToDate());
            var time = new DateTime(2026, 12, 18, 23, 59, 7);
            Assert.Equal(time, time.ToDateTimeByte().ToDateTime());
            // Two GBK characters take four bytes, and the rest of the seven are zero.
            Assert.Equal("D5C5C8FD000000", "张三".ToGBKPadOrSplitRight(7).ToHexString());
            // The expected checksums: 0xFF minus the byte sum (1+2=3 gives 0xFC); the sum kept to
            // its low byte (0xFF+0x04=0x103 gives 0x03); and the XOR of all bytes (1^2^4=7).
            Assert.Equal(0xFC, new byte[] { 1, 2 }.CheckSum());
            Assert.Equal(0x03, new byte[] { 0xFF, 0x04 }.CardReaderCheckSum());
            Assert.Equal(0x07, new byte[] { 1, 2, 4 }.CardReaderCheckXor());
        }
    }
}
