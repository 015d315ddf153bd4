using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FENLAVIA.Hardware.SDK.Core;
using RenroDex.API;
using RenroDex.API.Command;
using RenroDex.API.Device;
using Stubs;
using Xunit;

namespace Tests
{
    public class TerminalTests
    {
        /// <summary>
        /// Record i gets id 70000+i, amount i+0.25, pay times i and pattern i%4. For example, i=5
        /// gives 70005, 5.25, 5 and 1. Every machine here uses address 3 unless a test wants no
        /// answer.
        /// </summary>
        private static StandInTerminal Terminal(int records)
        {
            var terminal = new StandInTerminal(3);
            for (var i = 1; i <= records; i++)
            {
                terminal.AddRecord(70000 + i, i + 0.25m, i, i % 4);
            }
            return terminal;
        }

        /// <summary>
        /// Each call opens a new link to the same terminal, so two machines can share one terminal.
        /// </summary>
        private static T Connect<T>(StandInTerminal terminal, Func<ICommunication, T> create) where T : MachineBase
        {
            return create(new UsbHidCommunication(terminal.Open(), 300));
        }

        /// <summary>
        /// Only records 1..count are compared, in the order Collect returned them. A machine that
        /// stops after one batch passes with the batch size as count.
        /// </summary>
        private static void AssertRecords(MachineBase machine, int count)
        {
            Assert.True(machine.IsComplete);
            Assert.Equal(Enumerable.Range(1, count).Select(i => 70000 + i), machine.Details.Select(d => d.Id));
            Assert.Equal(Enumerable.Range(1, count).Select(i => i + 0.25m), machine.Details.Select(d => d.Amount));
            Assert.Equal(Enumerable.Range(1, count), machine.Details.Select(d => d.PayTimes));
            Assert.Equal(Enumerable.Range(1, count).Select(i => i % 4), machine.Details.Select(d => d.Pattern));
        }

        /// <summary>
        /// 按命令码回复的通讯，记下收到的命令码
        /// </summary>
        private class Scripted : ICommunication
        {
            private readonly Func<byte, CommandResult> _reply;
            public readonly List<byte> Commands = new List<byte>();
            public Scripted(Func<byte, CommandResult> reply) => _reply = reply;
            public event EventHandler<DataEventArgs> DataReceived { add { } remove { } }
            public CommandResult Execute(IMessage command)
            {
                // The command code is the byte at index 5 of the message. The reply function is
                // chosen by that same byte.
                Commands.Add(command.MessageCharArray[5]);
                return _reply(command.MessageCharArray[5]);
            }
        }

        /// <summary>
        /// The finally block resets the static logger even when the action throws, so later tests
        /// do not log into this list.
        /// </summary>
        private static List<string> CatchErrors(Action action)
        {
            var loger = new ListLoger();
            LogManager.Loger = loger;
            try
            {
                action();
            }
            finally
            {
                LogManager.Loger = null;
            }
            return loger.Lines;
        }

        [Fact]
        public void MachineCollectsInBatchesAndDeletesEach()
        {
            var terminal = Terminal(35);
            var machine = Connect(terminal, c => new Machine(3, c, new MachineContract()));
            var received = new List<int>();
            // Address and id are packed as address*1000000+id. Record 70001 at address 3 gives
            // 3070001, so the list shows both the address and the event order.
            machine.TradeDetailsReceived += (address, pattern, details) => received.Add(address * 1000000 + details.Id);

            machine.Collect();

            AssertRecords(machine, 35);
            Assert.Equal(35, machine.DetailsCount);
            Assert.Equal(machine.Details.Select(d => 3000000 + d.Id), received);
            // Machine removes records while it collects, so none are left. Speech ends switched on
            // again after collecting.
            Assert.Equal(0, terminal.RecordCount);
            Assert.True(terminal.SpeechEnabled);

            machine = Connect(Terminal(1), c => new Machine(3, c, new MachineContract()));
            machine.AsynCollect();
            // AsynCollect returns before it finishes, so the test polls IsComplete for up to 5000
            // ms.
            Assert.True(SpinWait.SpinUntil(() => machine.IsComplete, 5000));
            AssertRecords(machine, 1);

            // Machine has no single delete and no goods or ticket head settings. These calls throw
            // rather than reach the terminal.
            Assert.Throws<NotSupportedException>(() => machine.Delete(1));
            Assert.Throws<NotSupportedException>(() => machine.SetGoodsInfo(1, "a", 1));
            Assert.Throws<NotSupportedException>(() => machine.SetGoodsRange(1, 2));
            Assert.Throws<NotSupportedException>(() => machine.DeleteGoodsInfo(1));
            Assert.Throws<NotSupportedException>(() => machine.SetTicketHead("a"));
        }

        [Fact]
        public void BlankRecordsComeBackEmpty()
        {
            var terminal = Terminal(1);
            terminal.AddRecord(0, 5m, 2, 1);
            terminal.AddRecord(0xFFFFFF, 5m, 2, 1);
            var machine = Connect(terminal, c => new Machine(3, c, new MachineContract()));

            machine.Collect();

            // Stored ids 0 and 0xFFFFFF come back as empty details, with id 0 and amount 0. They
            // still keep their place after record 70001.
            Assert.Equal(new[] { 70001, 0, 0 }, machine.Details.Select(d => d.Id));
            Assert.Equal(new[] { 1.25m, 0, 0 }, machine.Details.Select(d => d.Amount));
        }

        [Fact]
        public void MachineLogsAReplyThatIsNotWholeRecordsAndStops()
        {
            // 报有1条记录、取记录时却回复20字节
            var machine = new Machine(3, new Scripted(c => new CommandResult(true, c == 0x03 ? new List<byte> { 0, 1 } : Enumerable.Repeat((byte)1, 20).ToList())), new MachineContract());

            // The count reply {0, 1} asks for one record, but the 20-byte fetch reply is not a
            // multiple of 16. The error is logged rather than thrown, and IsComplete stays false.
            var errors = CatchErrors(machine.Collect);

            Assert.False(machine.IsComplete);
            Assert.Contains(errors, e => e.Contains("字节长度非16倍数"));
        }

        [Fact]
        public async Task AFailedFetchIsNeitherDeletedNorAwaited()
        {
            // Only the count command 0x03 succeeds, with the count bytes {0, 20}. Every other
            // command fails. One link is shared by all three machines, so Commands builds up
            // across them.
            var communication = new Scripted(c => new CommandResult(c == 0x03, new List<byte> { 0, 20 }));
            foreach (var machine in new MachineBase[] { new Machine(3, communication, new MachineContract()), new MachineX(3, communication, new MachineContract()), new RealTimeMachine(3, communication, new MachineContract()) })
            {
                var collect = Task.Run(machine.Collect);
                // Collect must end within 2000 ms by itself. If the delay wins, the failed fetch
                // left the machine waiting.
                Assert.Same(collect, await Task.WhenAny(collect, Task.Delay(2000)));
                Assert.False(machine.IsComplete);
            }
            // 语音关、记录条数、取记录、语音开; 两台流式设备各取一次记录
            Assert.Equal(new byte[] { 0x07, 0x03, 0x04, 0x07, 0x04, 0x04 }, communication.Commands);
        }

        [Fact]
        public void AThrowingHandlerLeavesTheReceivingFree()
        {
            // The handler's exception reaches the caller of Collect. Delete(2) must still work
            // afterwards and empty the terminal, so the failed event left the link free.
            foreach (var create in new Func<ICommunication, MachineBase>[] { c => new MachineX(3, c, new MachineContract()), c => new RealTimeMachine(3, c, new MachineContract()) })
            {
                var terminal = Terminal(2);
                var machine = Connect(terminal, create);
                machine.TradeDetailsReceived += (address, pattern, details) => throw new InvalidOperationException();

                Assert.Throws<InvalidOperationException>(() => machine.Collect());
                Assert.True(machine.Delete(2));
                Assert.Equal(0, terminal.RecordCount);
            }
        }

        [Fact]
        public void TimesOutWhenTheTerminalDoesNotAnswer()
        {
            var terminal = Terminal(2);
            // The terminal answers only address 3. Both machines use address 4 and get no reply.
            var machine = Connect(terminal, c => new Machine(4, c, new MachineContract()));
            var machineX = Connect(terminal, c => new MachineX(4, c, new MachineContract()));

            var errors = CatchErrors(machine.Collect);

            Assert.False(machine.IsComplete);
            // Machine logs the timeout, while MachineX throws it with the same message. Neither
            // one removes any records.
            Assert.Contains(errors, e => e.Contains("响应超时"));
            Assert.Equal("响应超时", Assert.Throws<TimeoutException>(() => machineX.Collect()).Message);
            Assert.Equal(2, terminal.RecordCount);
        }

        [Fact]
        public void CollectWithNoRecordsCompletes()
        {
            var machineX = Connect(Terminal(0), c => new MachineX(3, c, new MachineContract()));
            var realTime = Connect(Terminal(0), c => new RealTimeMachine(3, c, new MachineContract()));

            // With zero records, the collect paths still set IsComplete and leave Details empty,
            // one called directly and one through AsynCollect.
            machineX.Collect();
            realTime.AsynCollect();

            Assert.True(machineX.IsComplete);
            Assert.Empty(machineX.Details);
            Assert.True(SpinWait.SpinUntil(() => realTime.IsComplete, 5000));
            Assert.Empty(realTime.Details);
        }

        [Fact]
        public void GoodsMachineCollectsDeletesAndSetsGoods()
        {
            var terminal = Terminal(20);
            var machine = Connect(terminal, c => new MachineX(3, c, new MachineContract()));
            var received = 0;
            machine.TradeDetailsReceived += (address, pattern, details) => received++;

            machine.Collect();
            // MachineX takes 16 of the 20 records in one Collect and raises the event once for
            // each. Nothing is removed until Delete is called with the number taken.
            AssertRecords(machine, 16);
            Assert.Equal(16, received);
            Assert.True(machine.Delete(machine.Details.Count));
            Assert.Equal(4, terminal.RecordCount);
            machine.AsynCollect();
            Assert.True(SpinWait.SpinUntil(() => machine.IsComplete, 5000));
            // After deleting 16, the next collect starts from record 17.
            Assert.Equal(Enumerable.Range(17, 4).Select(i => 70000 + i), machine.Details.Select(d => d.Id));

            // Id 65000 and price 650 are accepted as limits. The first test below shows that 65001
            // is rejected.
            Assert.True(machine.SetGoodsInfo(65000, "牛肉面", 650m));
            Assert.True(machine.SetGoodsInfo(7, "豆浆", 1.5m));
            Assert.True(machine.DeleteGoodsInfo(65000));
            Assert.True(machine.SetGoodsRange(1, 300));
            Assert.True(machine.SetTicketHead("第二食堂"));
            Assert.Equal(Tuple.Create("豆浆", 1.5m), terminal.Goods.Single(g => g.Key == 7).Value);
            Assert.Equal((1, 300), (terminal.GoodsStart, terminal.GoodsEnd));
            Assert.Equal("第二食堂", terminal.TicketHead);
            // 商品机设置与同码的标准命令不混淆
            Assert.Equal(4, terminal.RecordCount);

            // Ids above 65000, prices above 650, a five-character name, a range starting at 0 and
            // a seven-character ticket head are each refused with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsInfo(65001, "a", 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsInfo(1, "a", 650.01m));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsInfo(1, "一二三四五", 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsRange(0, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.DeleteGoodsInfo(65001));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetTicketHead("一二三四五六七"));
        }

        [Fact]
        public void RealTimeMachineCollectsAndSetsItsTerminal()
        {
            var terminal = Terminal(3);
            // The extra "0A0B" argument is passed as it stands.
            var machine = Connect(terminal, c => new RealTimeMachine(3, c, new MachineContract(), "0A0B"));

            machine.Collect();
            AssertRecords(machine, 3);
            Assert.True(machine.Delete(3));
            Assert.Equal(0, terminal.RecordCount);

            Assert.True(machine.SetGoodsInfo(5, "包子", 2m));
            // This batch sets ids 10..59 with price i/10, so 59 becomes "菜59" at 5.9. Together
            // with id 5 that makes 51 goods.
            Assert.True(machine.SetGoodsInfo(Enumerable.Range(10, 50).Select(i => Tuple.Create(i, "菜" + i, i / 10m)).ToList()));
            Assert.Equal(51, terminal.Goods.Count);
            Assert.Equal(Tuple.Create("菜59", 5.9m), terminal.Goods[59]);
            Assert.True(machine.DeleteGoodsInfo(5));
            // Range(10, 49) covers ids 10..58, so only 59 is left.
            Assert.True(machine.DeleteGoodsInfo(Enumerable.Range(10, 49).ToList()));
            Assert.Equal(new[] { 59 }, terminal.Goods.Keys);
            Assert.True(machine.SetGoodsRange(2, 99));
            Assert.True(machine.SetTicketHead("欢迎光临"));
            Assert.True(machine.SetWifi("canteen", "pa55word"));
            Assert.True(machine.KeySwitch(false));
            Assert.True(machine.SetControlPassword("1234", "5678"));
            Assert.True(machine.SetSector(15));
            Assert.Equal((2, 99, "欢迎光临"), (terminal.GoodsStart, terminal.GoodsEnd, terminal.TicketHead));
            Assert.Equal(("canteen", "pa55word", false), (terminal.WifiName, terminal.WifiPassword, terminal.KeyEnabled));
            Assert.Equal(("1234", "5678", 15), (terminal.MenuPassword, terminal.OnlinePassword, terminal.Sector));

            // A batch of 50 is accepted, and 51 is refused for both setting and deleting.
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsInfo(Enumerable.Range(1, 51).Select(i => Tuple.Create(i, "a", 1m)).ToList()));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsInfo(new List<Tuple<int, string, decimal>> { Tuple.Create(1, "一二三四五", 1m) }));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.DeleteGoodsInfo(Enumerable.Range(1, 51).ToList()));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsInfo(65001, "a", 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsInfo(1, "a", 651));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetGoodsRange(0, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.DeleteGoodsInfo(65001));
            // RealTimeMachine refuses a six-character ticket head, while MachineX was only shown
            // to refuse seven.
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetTicketHead("一二三四五六"));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetWifi("12345678901234567", "a"));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetWifi("a", "12345678901234567"));
            // A three-character password is refused, while the four-character passwords above are
            // accepted. Sector must be between 1 and 15.
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetControlPassword("123", "5678"));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetSector(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => machine.SetSector(16));
        }
    }
}
