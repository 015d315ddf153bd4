/*
 * Tests RenroDexCard, which keeps a customer's balances on a card through CardReaderBussiness and
 * a CardContract holding a card key and sectors 2 and 5. Card builds a card object over a
 * connected sender. Registered also initializes the card and registers a customer with known
 * balances. The tests then deposit, recharge and clear, check the balance limits, and fail writes
 * or edit blocks on the card to see how failures and checksum errors surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Business;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Contract;
using RenroDex.API;
using RenroDex.API.Command;
using RenroDex.API.Device;
using Stubs;
using Xunit;

namespace Tests
{
    public class CustomerCardTests
    {
        private const string Password = "A1B2C3D4E5F6";

        /// <summary>
        /// Card is also given senders that Setup.Connect already connected, and it calls Connect on
        /// each sender it receives.
        /// </summary>
        private static RenroDexCard Card(StandInReaderSender sender)
        {
            sender.Connect();
            return new RenroDexCard(new CardReaderBussiness(sender, CardPasswordType.TypeA, "FFFFFFFFFFFF"), new CardContract(Password, new[] { 2, 5 }));
        }

        /// <summary>
        /// 已初始化并登记了客户的卡
        /// </summary>
        private static RenroDexCard Registered(out StandInCardReader reader)
        {
            var sender = Setup.Connect(0x00C0FFEE);
            reader = sender.Reader;
            var card = Card(sender);
            card.Initialize();
            Assert.True(card.Register(new CustomerInfo { Id = 4242, CashBalance = 100m, SubsidyBalance = 10m, Quota = 30m, LastSubsidyDate = new DateTime(2026, 11, 1) }));
            return card;
        }

        /// <summary>
        /// 写某一块时失败一次的读写器
        /// </summary>
        private class FailingBlock : ICardReader
        {
            private readonly ICardReader _reader;
            /// <summary>
            /// Block is the one block whose next write fails. A failure resets it to -1, so each
            /// failure must be armed again.
            /// </summary>
            public int Block = -1;
            public FailingBlock(ICardReader reader) => _reader = reader;
            public Tuple<bool, List<byte>> GetSerialNumber() => _reader.GetSerialNumber();
            public void Load(int sector, string password) => _reader.Load(sector, password);
            public Tuple<bool, List<byte>> Read(int block) => _reader.Read(block);
            public bool Write(int block, List<byte> data)
            {
                if (block != Block)
                {
                    return _reader.Write(block, data);
                }
                Block = -1;
                return false;
            }
        }

        [Fact]
        public void SelectsInitializesAndClears()
        {
            var sender = Setup.Connect(0x00C0FFEE);
            var card = Card(sender);

            card.Select();
            // A new card is present, has the given serial number and is not yet initialized.
            Assert.Equal((true, "00C0FFEE", false), (card.Exist, card.SerialNo, card.Initialized));

            // Sector 2 is initialized from the list, and sector 5 from a full 16-byte last block
            // made of the contract key and ten more bytes. Initializing both again then returns
            // false.
            Assert.True(card.Initialize(new[] { 2 }));
            Assert.True(card.Initialize(5, (Password + "FF078069FFFFFFFFFFFF").HexToBytes().ToList()));
            Assert.False(card.Initialize(new[] { 2, 5 }));
            card.Select();
            // Once both sectors are set up and no customer is written, the card is both
            // Initialized and Blank.
            Assert.Equal((true, true), (card.Initialized, card.Blank));

            Assert.True(card.Register(new CustomerInfo { Id = 7, Quota = 1m }));
            card.Select();
            Assert.False(card.Blank);
            Assert.True(card.Clear());
            card.Select();
            Assert.True(card.Blank);

            var fresh = Card(Setup.Connect());
            // Initialize with no arguments sets up both contract sectors at once.
            Assert.True(fresh.Initialize());
            fresh.Select();
            Assert.Equal((true, true), (fresh.Initialized, fresh.Blank));

            sender.Reader.TakeCard();
            card.Select();
            // With the card taken away, Select clears Exist.
            Assert.False(card.Exist);
        }

        [Fact]
        public void RegistersDepositsRechargesAndReadsBack()
        {
            var card = Registered(out var reader);

            Assert.Equal(4242, card.GetCustomerId());
            // Cash 100 − 40 = 60. Deposit with false adds to the subsidy, 10 + 5.5 = 15.5, and
            // moves LastSubsidyDate from the registered date to the first of the current month.
            Assert.True(card.Deposit(-40m));
            Assert.True(card.Deposit(5.5m, false));
            var customer = card.GetCustomerInfo();
            Assert.Equal((4242, 60m, 15.5m, 30m), (customer.Id, customer.CashBalance, customer.SubsidyBalance, customer.Quota));
            Assert.Equal(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), customer.LastSubsidyDate);
            // The expected read-back shows that Deposit with true replaces the subsidy (15.5 to 8)
            // and Recharge replaces the cash (60 to 160000), rather than adding to them.
            Assert.True(card.Deposit(8m, true));
            Assert.True(card.Recharge(160000m));
            // A second card object, on a new sender over the same reader, reads the stored
            // balances. An empty calibration error means every checksum matched.
            customer = Card(new StandInReaderSender(reader)).GetCustomerInfo(out var calibrationError);
            Assert.Equal((160000m, 8m, ""), (customer.CashBalance, customer.SubsidyBalance, calibrationError));

            // 换上另一位客户的卡
            var other = Setup.Connect(0x0BADCAFE);
            Card(other).Initialize();
            Assert.True(Card(other).Register(new CustomerInfo { Id = 7, CashBalance = 5m, Quota = 1m }));
            // The other customer's card is put on this reader. After Select, the same card object
            // works on it: cash 5 − 1 = 4 under Id 7.
            reader.PutCard(other.Reader.Card);
            card.Select();
            Assert.True(card.Deposit(-1m));
            customer = card.GetCustomerInfo();
            Assert.Equal((7, 4m), (customer.Id, customer.CashBalance));
        }

        [Fact]
        public void AFailedWriteKeepsTheBalances()
        {
            var sender = Setup.Connect(0x00C0FFEE);
            var reader = new FailingBlock(new CardReaderBussiness(sender, CardPasswordType.TypeA, "FFFFFFFFFFFF"));
            var card = new RenroDexCard(reader, new CardContract(Password, new[] { 2, 5 }));
            card.Initialize();
            Assert.True(card.Register(new CustomerInfo { Id = 4242, CashBalance = 100m, SubsidyBalance = 10m, Quota = 30m }));

            // 钱包块写不进去
            reader.Block = 2 * 4 + 1;
            // Block 9 is armed again before each call because a failure disarms it. Each failing
            // call returns false.
            Assert.False(card.Deposit(-40m));
            reader.Block = 2 * 4 + 1;
            Assert.False(card.Deposit(5m, false));
            reader.Block = 2 * 4 + 1;
            Assert.False(card.Recharge(88m));
            // With writes working again, one more of each deposit shows the failures changed
            // nothing: cash 100 + 1 = 101, subsidy 10 + 1 = 11, quota still 30.
            Assert.True(card.Deposit(1m));
            Assert.True(card.Deposit(1m, false));

            var customer = card.GetCustomerInfo();
            Assert.Equal((4242, 101m, 11m, 30m), (customer.Id, customer.CashBalance, customer.SubsidyBalance, customer.Quota));
        }

        [Fact]
        public void ReadsAndClearsTheTotalPayAmount()
        {
            var card = Registered(out var reader);
            // The three bytes 00 30 39 are 12345, read as 123.45 with two decimal places.
            new byte[] { 0x00, 0x30, 0x39 }.CopyTo(reader.Card.Blocks[5 * 4 + 2], 0);
            // Sector 5's last block is copied so the test can show that clearing the total leaves
            // it untouched.
            var trailer = reader.Card.Blocks[5 * 4 + 3].ToArray();

            Assert.Equal(123.45m, card.GetTotalPayAmount());
            Assert.True(card.ClearTotalPayAmount());
            Assert.Equal(0m, card.GetTotalPayAmount());
            Assert.Equal(trailer, reader.Card.Blocks[5 * 4 + 3]);
        }

        [Fact]
        public void BalancesStayInRange()
        {
            var card = Registered(out _);

            // The limits follow from the registered balances. A zero amount is refused. Cash 100 −
            // 100.01 would fall below zero, and 100 + 159900.01 = 160000.01 would exceed 160000.
            // Subsidy 10 + 159990.01 also gives 160000.01. Recharge refuses −1 and 160000.01.
            Assert.Throws<ArgumentOutOfRangeException>(() => card.Deposit(0m));
            Assert.Throws<ArgumentOutOfRangeException>(() => card.Deposit(-100.01m));
            Assert.Throws<ArgumentOutOfRangeException>(() => card.Deposit(159900.01m));
            Assert.Throws<ArgumentOutOfRangeException>(() => card.Deposit(0m, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => card.Deposit(159990.01m, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => card.Recharge(-1m));
            Assert.Throws<ArgumentOutOfRangeException>(() => card.Recharge(160000.01m));
            // Every refused call left both balances as they were registered.
            Assert.Equal((100m, 10m), (card.GetCustomerInfo().CashBalance, card.GetCustomerInfo().SubsidyBalance));
        }

        [Fact]
        public void RegisterThatDoesNotReadBackIsCleared()
        {
            var card = Registered(out _);

            // 编号超出卡上的3个字节
            Assert.False(card.Register(new CustomerInfo { Id = 0x1000000, CashBalance = 1m }));
            // A failed Register leaves the card cleared: the ID reads 0, and Select finds the card
            // blank again.
            Assert.Equal(0, card.GetCustomerId());
            card.Select();
            Assert.True(card.Blank);

            // 未初始化的卡写不进去
            var factory = Card(Setup.Connect());
            // Register on this card returns false instead of throwing.
            Assert.False(factory.Register(new CustomerInfo { Id = 1 }));
        }

        [Fact]
        public void CorruptedChecksumIsToldOnTheFirstRead()
        {
            Registered(out var reader);
            // A bit flipped in byte 5 of block 9 corrupts the subsidy. A fresh card object reports
            // this through the out parameter rather than by throwing.
            reader.Card.Blocks[2 * 4 + 1][5] ^= 0x01;

            Card(new StandInReaderSender(reader)).GetCustomerInfo(out var calibrationError);

            Assert.Equal("补贴校验错误;", calibrationError);
        }
    }
}
