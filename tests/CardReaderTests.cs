/*
 * Tests the card reader contract, the standard card business layer and the water control card
 * business layer against the StandInCardReader from Stubs, whose card blocks the tests can read
 * and edit directly. Each test gets its own reader and card from Setup.Connect and loads a sector
 * key. It then either writes through the SDK and reads back, or edits the card's blocks to fake a
 * wrong key, a missing card or a corrupted field. Blocks are numbered four to a sector, so sector
 * n covers blocks n*4 to n*4+3, and the first six bytes of the last of them act as the sector key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Business;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Contract;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A quiet contract reports a failed call by returning false. A contract built with true
    /// instead throws Exception, whose message names the step that failed.
    /// </summary>
    public class CardReaderContractTests
    {
        /// <summary>
        /// Six bytes parsed from twelve hex digits. A new card from Setup.Connect accepts this key:
        /// loading it lets block 9 be written and read, while another key fails.
        /// </summary>
        private static readonly byte[] FactoryKey = "FFFFFFFFFFFF".HexToBytes().ToArray();

        [Fact]
        public void CallsBeepsLoadsReadsWritesAndReadsSerialNo()
        {
            // The serial number given here is what ReadSerialNo returns at the end, as its four
            // bytes in the order written: 0xCAFE0001 gives CAFE0001.
            var sender = Setup.Connect(0xCAFE0001);
            ICardReaderContract contract = new CardReaderContract(sender);

            contract.Call(out var hardwareType, out var softwareVersion, out var chipSerialNo);
            contract.Beep();
            Assert.Equal("0102", hardwareType.ToHexString());
            Assert.Equal("010003", softwareVersion.ToHexString());
            Assert.Equal("2026121801", chipSerialNo.ToHexString());
            // Only the one explicit Beep is counted; Call does not beep.
            Assert.Equal(1, sender.Reader.BeepCount);

            // The key goes to sector 2, which covers blocks 8 to 11, so block 9 below is
            // reachable: 9 / 4 = 2.
            Assert.True(contract.LoadPassword(CardPasswordType.TypeA, 2, FactoryKey));
            Assert.True(contract.Write(CardPasswordType.TypeA, 9, new byte[] { 1, 2, 3 }));
            Assert.True(contract.Read(CardPasswordType.TypeA, 9, out var data));
            // Only three bytes were written, yet the read returns the whole 16-byte block, filled
            // with zeros after them.
            Assert.Equal("01020300000000000000000000000000", data.ToHexString());
            Assert.True(contract.ReadSerialNo(out var serialNo));
            Assert.Equal("CAFE0001", serialNo.ToHexString());
        }

        [Fact]
        public void WrongKeyFailsOrThrows()
        {
            // Both contracts below share one sender and therefore one card.
            var sender = Setup.Connect();
            ICardReaderContract quiet = new CardReaderContract(sender);
            ICardReaderContract loud = new CardReaderContract(sender, true);
            // Sector 1 (blocks 4 to 7) gets a key the new card does not accept, so every access to
            // blocks 4 and 5 below fails authentication.
            quiet.LoadPassword(CardPasswordType.TypeA, 1, "A1A2A3A4A5A6".HexToBytes());

            Assert.False(quiet.Read(CardPasswordType.TypeA, 4, out var data));
            // On failure the out data is null, not an empty array.
            Assert.Null(data);
            Assert.False(quiet.Write(CardPasswordType.TypeA, 4, new byte[16]));
            Assert.Equal("读卡授权失败", Assert.Throws<Exception>(() => loud.Read(CardPasswordType.TypeA, 5, out _)).Message);
            // Null data still produces the authentication message rather than a null error, so
            // authentication fails before the data is looked at.
            Assert.Equal("写卡授权错误", Assert.Throws<Exception>(() => loud.Write(CardPasswordType.TypeA, 5, null)).Message);
            // 没有为B密码加载过密码
            Assert.False(quiet.Read(CardPasswordType.TypeB, 4, out _));
        }

        [Fact]
        public void NoCardFailsOrThrows()
        {
            var sender = Setup.Connect();
            ICardReaderContract quiet = new CardReaderContract(sender);
            ICardReaderContract loud = new CardReaderContract(sender, true);
            quiet.LoadPassword(CardPasswordType.TypeA, 1, FactoryKey);
            // The card is taken away after the key is loaded, so only the calls after this point
            // find no card.
            sender.Reader.TakeCard();

            // With no card, the calls fail at the card search step rather than at authentication.
            // The loud messages tell the serial, read and write paths apart.
            Assert.False(quiet.ReadSerialNo(out var serialNo));
            Assert.Null(serialNo);
            Assert.Equal("读序列号错误", Assert.Throws<Exception>(() => loud.ReadSerialNo(out _)).Message);
            Assert.Equal("读卡寻卡错误", Assert.Throws<Exception>(() => loud.Read(CardPasswordType.TypeA, 4, out _)).Message);
            Assert.Equal("写卡寻卡错误", Assert.Throws<Exception>(() => loud.Write(CardPasswordType.TypeA, 4, null)).Message);
        }
    }

    /// <summary>
    /// Round-trips a StandardCard through CardReaderBussiness, then checks its range rules and its
    /// per-field checksums.
    /// </summary>
    public class StandardCardTests
    {
        /// <summary>
        /// Every value lies inside the range Register accepts, several close to its edge. Number
        /// 1199999 passes while 1200001 fails, CashBalance 79999.99 passes while 80000.01 fails,
        /// and the three-character Name passes while a five-character one fails.
        /// </summary>
        private static StandardCard NewCard()
        {
            return new StandardCard
            {
                Number = 1199999,
                Name = "李四五",
                CompanyCode = 3701,
                Type = 2,
                Leve = 3,
                CashBalance = 79999.99m,
                SubsidyBalance = 12.5m,
                Quota = 300m,
                Foregift = 20,
                Deadline = new DateTime(2030, 6, 30),
                LastPayDate = new DateTime(2026, 12, 17),
                LastSubsidyDate = new DateTime(2026, 11, 1),
                MealTimes = 2,
                PayCount = 513,
                IsDiscount = true,
                DiscountRate = 90,
            };
        }

        [Fact]
        public void RegistersReadsRekeysAndClears()
        {
            var sender = Setup.Connect(0x0A0B0C0D);
            // The business object is given the key type and the key as hex text. Every test here
            // calls Load on it before touching the card.
            var business = new CardReaderBussiness(sender, CardPasswordType.TypeA, "FFFFFFFFFFFF");
            business.Load();
            business.Beep();

            Assert.True(business.Register(NewCard()));
            var card = business.GetStandardCard();
            Assert.Equal(1199999, card.Number);
            // The name comes back padded with '\0' to its fixed width, so it is trimmed before
            // comparing.
            Assert.Equal("李四五", card.Name.TrimEnd('\0'));
            Assert.Equal(3701, card.CompanyCode);
            Assert.Equal((2, 3), (card.Type, card.Leve));
            Assert.Equal((79999.99m, 12.5m, 300m), (card.CashBalance, card.SubsidyBalance, card.Quota));
            Assert.Equal((20, 2, 513, true, 90), (card.Foregift, card.MealTimes, card.PayCount, card.IsDiscount, card.DiscountRate));
            Assert.Equal(new DateTime(2030, 6, 30), card.Deadline);
            Assert.Equal(new DateTime(2026, 12, 17), card.LastPayDate);
            Assert.Equal(new DateTime(2026, 11, 1), card.LastSubsidyDate);
            // The serial number comes back as uppercase hex text of the four bytes given to
            // Setup.Connect.
            Assert.Equal("0A0B0C0D", business.GetSerialNo());
            Assert.Equal(1199999, business.GetCardNumber());
            Assert.Equal(3701, business.GetCompanyCode());

            Assert.True(business.CheckCardPassword());
            // Changing the card's key leaves the business object holding the old one, so the check
            // fails until ReLoad supplies the new key. Reading the card number afterwards shows
            // the data survived the key change.
            Assert.True(business.ReSetPassword("123456ABCDEF"));
            Assert.False(business.CheckCardPassword());
            business.ReLoad("123456ABCDEF");
            Assert.True(business.CheckCardPassword());
            Assert.Equal(1199999, business.GetCardNumber());

            Assert.True(business.Clear());
            // After Clear the card holds no standard card, and GetStandardCard returns null rather
            // than throwing.
            Assert.Null(business.GetStandardCard());
            // Only the explicit Beep is counted, so Register, the reads, the rekeying and Clear do
            // not beep.
            Assert.Equal(1, sender.Reader.BeepCount);
        }

        [Fact]
        public void RegisterChecksItsRanges()
        {
            var business = new CardReaderBussiness(Setup.Connect(), CardPasswordType.TypeA, "FFFFFFFFFFFF");
            business.Load();

            Assert.Throws<ArgumentNullException>(() => business.Register(null));
            // Each change breaks one rule on an otherwise valid card. A cash balance above 80000
            // and a negative subsidy both fail with the same money-range message.
            foreach (var bad in new Action<StandardCard>[] { c => c.CashBalance = 80000.01m, c => c.SubsidyBalance = -1 })
            {
                var card = NewCard();
                bad(card);
                Assert.Equal("金额错误错误(0~80000)", Assert.Throws<Exception>(() => business.Register(card)).Message);
            }
            foreach (var bad in new Action<StandardCard>[] { c => c.Number = 0, c => c.Number = 1200001, c => c.Name = "一二三四五" })
            {
                var card = NewCard();
                bad(card);
                // Number 0, Number 1200001 and a five-character name each throw
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => business.Register(card));
            }
            // No rejected card left anything behind, so the range checks run before any write.
            Assert.Null(business.GetStandardCard());
        }

        [Fact]
        public void CorruptedBlockIsAChecksumError()
        {
            var sender = Setup.Connect();
            var business = new CardReaderBussiness(sender, CardPasswordType.TypeA, "FFFFFFFFFFFF");
            business.Load();
            business.Register(NewCard());

            // A single bit flipped in block 5 turns the read into a cash checksum error.
            sender.Reader.Card.Blocks[5][1] ^= 0x10;
            Assert.Equal("现金校验错误;", Assert.Throws<Exception>(() => business.GetStandardCard()).Message);
            sender.Reader.Card.Blocks[4][0] ^= 0x01;
            // Each error message ends in ';'. Here GetCardNumber reports only the card number
            // error, even though block 5 is still damaged.
            Assert.Equal("卡号校验错误;", Assert.Throws<Exception>(() => business.GetCardNumber()).Message);
        }
    }

    /// <summary>
    /// Registers each kind of water control card, reads it back as the matching subclass, and
    /// checks rekeying and clearing.
    /// </summary>
    public class WaterControlCardTests
    {
        /// <summary>
        /// Loads the same key into sectors 1 to 15; sector 0 is never loaded. The reader is handed
        /// out so tests can edit the card's blocks.
        /// </summary>
        private static CardReaderBussinessWaterControl Connect(out Stubs.StandInCardReader reader, string password = "FFFFFFFFFFFF")
        {
            var sender = Setup.Connect(0x01020304);
            reader = sender.Reader;
            var water = new CardReaderBussinessWaterControl(sender, CardPasswordType.TypeA, password);
            for (byte sector = 1; sector < 16; sector++)
            {
                water.Load(sector);
            }
            return water;
        }

        /// <summary>
        /// Fills the fields every water control card shares. 16777215 is 2^24 − 1, the largest
        /// three-byte value, and CompanyCode 0xD370 has the top bit of its ushort set.
        /// </summary>
        private static T Fill<T>(T card, WaterControlCard.WaterControlCardType type) where T : WaterControlCard
        {
            card.Number = 16777215;
            card.NickName = "王五";
            card.CompanyCode = 0xD370;
            card.Level = 2;
            card.CardType = type;
            card.FreeTimeSum = 3600;
            card.FreeTrafficSum = 12.34m;
            card.Balance = 99.5m;
            card.DayAmountSum = 1.25m;
            card.MonthAmountSum = 30m;
            card.LastPayDateTime = new DateTime(2026, 12, 1);
            return card;
        }

        /// <summary>
        /// Checks the shared fields that Fill wrote. NickName comes back with '\0' padding, so it
        /// is trimmed first.
        /// </summary>
        private static void AssertCommonFields(WaterControlCard card, WaterControlCard.WaterControlCardType type)
        {
            Assert.Equal(16777215u, card.Number);
            Assert.Equal("王五", card.NickName.TrimEnd('\0'));
            Assert.Equal((ushort)0xD370, card.CompanyCode);
            Assert.Equal(2, card.Level);
            Assert.Equal(type, card.CardType);
            Assert.Equal(3600u, card.FreeTimeSum);
            Assert.Equal((12.34m, 99.5m, 1.25m, 30m), (card.FreeTrafficSum, card.Balance, card.DayAmountSum, card.MonthAmountSum));
            Assert.Equal(new DateTime(2026, 12, 1), card.LastPayDateTime);
        }

        [Fact]
        public void UserCardRegistersReadsRekeysAndClears()
        {
            var user = WaterControlCard.WaterControlCardType.用户卡;
            var water = Connect(out var reader);

            Assert.True(water.Register(Fill(new WaterControlCard(), user)));
            var card = water.GetWaterControlCard();
            // A plain WaterControlCard registered as a user card reads back as the base type, not
            // as a subclass.
            Assert.IsType<WaterControlCard>(card);
            AssertCommonFields(card, user);
            Assert.True(water.CheckWaterControlCardPassword(user));

            Assert.True(water.ReSetWaterControlCardPassword(user, "0A0B0C0D0E0F"));
            // After the key change this object still holds the old key, so its check fails.
            Assert.False(water.CheckWaterControlCardPassword(user));
            // A second sender over the same reader must be connected before use, just as
            // Setup.Connect did for the first one.
            var sender = new Stubs.StandInReaderSender(reader);
            sender.Connect();
            var rekeyed = new CardReaderBussinessWaterControl(sender, CardPasswordType.TypeA, "0A0B0C0D0E0F");
            // Given the new key, the second object passes the check and can clear the card without
            // calling Load.
            Assert.True(rekeyed.CheckWaterControlCardPassword(user));
            Assert.True(rekeyed.ClearWaterControlCard(user));
            Assert.Null(rekeyed.GetWaterControlCard());
        }

        [Fact]
        public void ParameterCardKeepsItsLevelDetails()
        {
            var type = WaterControlCard.WaterControlCardType.参数设置卡;
            var water = Connect(out var reader);
            var parameter = Fill(new WaterControlParameterCard(), type);
            parameter.DeviceConpanyCode = 0x0102;
            parameter.UseConpanyCode = true;
            parameter.DeviceID = 300;
            parameter.Sector = 3;
            parameter.PasswordTypeA = "112233445566";
            parameter.DelayDeduction = 4;
            parameter.CurrentTime = new DateTime(2026, 12, 18, 8, 9, 10);
            // Levels 1, 7 and 13 leave gaps, and level 7 sets only two fields. The read-back shows
            // that the listed levels return in order and that unset fields read as zero.
            parameter.LevelDetails = new List<WaterControlParameterCard.LevelDetail>
            {
                new WaterControlParameterCard.LevelDetail { Level = 1, DayAmountLimit = 20, MonthlyAmountLimit = 300, TimingAmount = 0.5m, TimingCycle = 60, TrafficAmount = 3.2m, TrafficCycle = 1.5m, MinimumAmount = 0.1m, Pattern = 1, FreeTime = 30, FreeTraffic = 2m },
                new WaterControlParameterCard.LevelDetail { Level = 7, TimingAmount = 0.3m, Pattern = 1 },
                new WaterControlParameterCard.LevelDetail { Level = 13, TimingAmount = 0.8m, TimingCycle = 30, Pattern = 2, FreeTime = 10 },
            };

            Assert.True(water.Register(parameter));
            // GetWaterControlCard returns the subclass that matches the stored card type.
            var card = Assert.IsType<WaterControlParameterCard>(water.GetWaterControlCard());

            AssertCommonFields(card, type);
            Assert.Equal(((ushort)0x0102, true, (ushort)300, (byte)3), (card.DeviceConpanyCode, card.UseConpanyCode, card.DeviceID, card.Sector));
            Assert.Equal("112233445566", card.PasswordTypeA);
            Assert.Equal(4, card.DelayDeduction);
            Assert.Equal(new DateTime(2026, 12, 18, 8, 9, 10), card.CurrentTime);
            Assert.Equal(new byte[] { 1, 7, 13 }, card.LevelDetails.Select(l => l.Level));
            var first = card.LevelDetails[0];
            Assert.Equal((1, 20m, 300m, 0.5m, (ushort)60), (first.Level, first.DayAmountLimit, first.MonthlyAmountLimit, first.TimingAmount, first.TimingCycle));
            Assert.Equal((3.2m, 1.5m, 0.1m, 1, 30u, 2m), (first.TrafficAmount, first.TrafficCycle, first.MinimumAmount, first.Pattern, first.FreeTime, first.FreeTraffic));
            Assert.Equal((13, 0.8m, (ushort)30, 2, 10u), (card.LevelDetails[2].Level, card.LevelDetails[2].TimingAmount, card.LevelDetails[2].TimingCycle, card.LevelDetails[2].Pattern, card.LevelDetails[2].FreeTime));
            Assert.Equal((0.3m, 0u, 0m), (card.LevelDetails[1].TimingAmount, card.LevelDetails[1].FreeTime, card.LevelDetails[1].FreeTraffic));

            // 第3扇区换了密码：检查与清除都不算成功
            var key = reader.Card.Blocks[3 * 4 + 3].Take(6).ToArray();
            "0A0B0C0D0E0F".HexToBytes().ToArray().CopyTo(reader.Card.Blocks[3 * 4 + 3], 0);
            // Block 15 is sector 3's last block. Its first six bytes were saved and then
            // overwritten with another key, so both calls fail. Once the saved bytes are put back,
            // both calls succeed.
            Assert.False(water.CheckWaterControlCardPassword(type));
            Assert.False(water.ClearWaterControlCard(type));
            key.CopyTo(reader.Card.Blocks[3 * 4 + 3], 0);
            Assert.True(water.CheckWaterControlCardPassword(type));
            Assert.True(water.ClearWaterControlCard(type));
            Assert.Null(water.GetWaterControlCard());
        }

        [Fact]
        public void CollectCardReadsItsDevicesAndLimitsTheRange()
        {
            var type = WaterControlCard.WaterControlCardType.采集卡;
            var water = Connect(out var reader);
            var collect = Fill(new WaterControlCollectCard(), type);
            collect.StartDeviceID = 100;
            collect.EndDeviceID = 177;
            // Register checks the device range: 100 to 177 throws, while 100 to 176 is accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => water.Register(collect));

            collect.EndDeviceID = 176;
            Assert.True(water.Register(collect));
            // 设备把采集到的水费与水量写在第9块：设备100、101
            "0000138800000064000000320000000A".HexToBytes().ToArray().CopyTo(reader.Card.Blocks[9], 0);
            // Block 9 was written after Register, so this read parses data placed on the card from
            // outside the SDK.
            var card = Assert.IsType<WaterControlCollectCard>(water.GetWaterControlCard());

            AssertCommonFields(card, type);
            Assert.Equal(((ushort)100, (ushort)176), (card.StartDeviceID, card.EndDeviceID));
            Assert.Equal(82, card.Details.Count);
            // Single fails on a missing or repeated entry, so devices 100 and 101 each appear
            // exactly once among the details.
            var device100 = card.Details.Single(d => d.DeviceID == 100);
            var device101 = card.Details.Single(d => d.DeviceID == 101);
            Assert.Equal((50m, 1m), (device100.Amount, device100.Traffic));
            Assert.Equal((0.5m, 0.1m), (device101.Amount, device101.Traffic));
        }
    }
}
