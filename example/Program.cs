using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FENLAVIA.Hardware.SDK.Core;
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Business;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Contract;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;
using RenroDex.API;
using RenroDex.API.Command;
using RenroDex.API.Device;
using Stubs;

namespace Example
{
    /// <summary>
    /// 示例：通过替身读卡器与替身终端运行各个部件
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Code-page encodings are unavailable on .NET Core until this provider is registered,
            // so it comes before any demo that encodes text.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            LogManager.CreateDefaultConfiguration("Example");
            CardReaderDemo();
            TerminalDemo();
            CustomerCardDemo();
        }

        /// <summary>
        /// 客户卡：就绪、初始化、登记、充值、补贴、读取、累计消费与清除
        /// </summary>
        private static void CustomerCardDemo()
        {
            var reader = new StandInCardReader();
            var blankCard = new StandInCard(0x0C0FFEE0);
            // PutCard stores this same object, so the later write straight into blankCard.Blocks
            // is what the reader then reads.
            reader.PutCard(blankCard);
            var sender = new StandInReaderSender(reader);
            sender.Connect();
            // Key A FFFFFFFFFFFF matches the key in every trailer of a new StandInCard; the
            // contract's sector list puts customer information in sector 3 and the total pay
            // amount in sector 4.
            var card = new RenroDexCard(new CardReaderBussiness(sender, CardPasswordType.TypeA, "FFFFFFFFFFFF"), new CardContract("A1B2C3D4E5F6", new[] { 3, 4 }));
            Action<string> show = step =>
            {
                // The card is read afresh at every step, so each line shows what the preceding
                // call wrote, together with the parse's calibration error.
                var customer = card.GetCustomerInfo(out var calibrationError);
                LogManager.InfoFormat("客户卡 {0}: 编号:{1} 现金:{2} 补贴:{3} 信用额:{4} 补贴日期:{5:yyyy-MM} 校验:{6}", step, customer.Id, customer.CashBalance, customer.SubsidyBalance, customer.Quota, customer.LastSubsidyDate, calibrationError);
            };

            card.Select();
            LogManager.InfoFormat("客户卡 新卡: 在读卡器上:{0} 序列号:{1} 已初始化:{2}", card.Exist, card.SerialNo, card.Initialized);
            card.Initialize();
            // Select runs again after Initialize, as it does after Clear, so the logged
            // Initialized and Blank are taken from the changed card.
            card.Select();
            LogManager.InfoFormat("客户卡 初始化后: 已初始化:{0} 空白:{1}", card.Initialized, card.Blank);
            card.Register(new CustomerInfo { Id = 201812, CashBalance = 100m, Quota = 50m });
            show("登记");
            card.Deposit(20.5m);
            show("充值20.5");
            // This overload is the subsidy deposit, called with isReset false.
            card.Deposit(30m, false);
            show("补贴30");
            card.Recharge(88m);
            show("余额设为88");

            // 消费终端写在累计消费扇区第2块的累计消费金额 66.60
            new byte[] { 0x00, 0x1A, 0x04 }.CopyTo(blankCard.Blocks[4 * 4 + 2], 0);
            // The write just above bypasses the reader: block 4 * 4 + 2 is block 18, the third
            // block of sector 4, which the contract uses for the total pay amount.
            LogManager.InfoFormat("客户卡 累计消费:{0}", card.GetTotalPayAmount());
            card.ClearTotalPayAmount();
            LogManager.InfoFormat("客户卡 清零后累计消费:{0}", card.GetTotalPayAmount());
            card.Clear();
            card.Select();
            show("清除");
            LogManager.InfoFormat("客户卡 清除后: 空白:{0}", card.Blank);
            sender.Disconnect();
        }

        /// <summary>
        /// 消费终端：三种设备的交易记录收集与商品、小票抬头设置
        /// </summary>
        private static void TerminalDemo()
        {
            var machines = new List<Func<ICommunication, MachineBase>>
            {
                c => new Machine(1, c, new MachineContract()),
                c => new MachineX(1, c, new MachineContract()),
                c => new RealTimeMachine(1, c, new MachineContract()),
            };
            foreach (var create in machines)
            {
                // A new terminal per device type keeps records deleted in one run from affecting
                // the next.
                var terminal = new StandInTerminal(1);
                for (var i = 1; i <= 18; i++)
                {
                    terminal.AddRecord(1000 + i, 12.5m + i, i, i % 3);
                }
                var machine = create(new UsbHidCommunication(terminal.Open()));
                var name = machine.GetType().Name;
                machine.TradeDetailsReceived += (address, pattern, details) =>
                    LogManager.InfoFormat("{0} 设备{1} 记录 编号:{2} 金额:{3} 消费次数:{4} 模式:{5}", name, address, details.Id, details.Amount, details.PayTimes, pattern);
                machine.Collect();
                // Only MachineX and RealTimeMachine go on to delete what they collected and to set
                // goods and the ticket head here.
                if (!(machine is Machine))
                {
                    // Passing Details.Count asks the terminal to delete as many records as were
                    // collected, so RecordCount below shows what stayed on the device.
                    machine.Delete(machine.Details.Count);
                    machine.SetGoodsInfo(1, "米饭", 1.5m);
                    machine.SetTicketHead("第一食堂");
                }
                LogManager.InfoFormat("{0} 收集完成:{1} 收到{2}条, 设备上余{3}条, 商品:{4}, 小票抬头:{5}", name, machine.IsComplete, machine.Details.Count, terminal.RecordCount,
                    string.Join(",", terminal.Goods.Select(g => g.Key + " " + g.Value.Item1 + " " + g.Value.Item2)), terminal.TicketHead);
            }
        }

        /// <summary>
        /// 读卡器：呼叫、蜂鸣、标准卡与用水参数卡的登记和读取
        /// </summary>
        private static void CardReaderDemo()
        {
            var reader = new StandInCardReader();
            reader.PutCard(new StandInCard(0x1A2B3C4D));
            var sender = new StandInReaderSender(reader);
            sender.Connect();

            ICardReaderContract contract = new CardReaderContract(sender);
            contract.Call(out var hardwareType, out var softwareVersion, out var chipSerialNo);
            LogManager.InfoFormat("读卡器 硬件类型:{0} 软件版本:{1} IC序列号:{2}", hardwareType.ToHexString(), softwareVersion.ToHexString(), chipSerialNo.ToHexString());
            contract.Beep();

            var standard = new CardReaderBussiness(sender, CardPasswordType.TypeA, "FFFFFFFFFFFF");
            standard.Load();
            standard.Register(new StandardCard
            {
                Number = 1024,
                Name = "张三",
                CompanyCode = 3701,
                CashBalance = 123.45m,
                SubsidyBalance = 50m,
                Quota = 200m,
                Deadline = new DateTime(2030, 12, 31),
                LastPayDate = new DateTime(2026, 12, 1),
                PayCount = 7,
            });
            var card = standard.GetStandardCard();
            // The name is trimmed of trailing NUL padding before it is logged.
            LogManager.InfoFormat("标准卡 序列号:{0} 卡号:{1} 姓名:{2} 公司代码:{3} 现金:{4} 补贴:{5} 信用额:{6} 有效期:{7:yyyy-MM-dd} 消费次数:{8}",
                standard.GetSerialNo(), card.Number, card.Name.TrimEnd('\0'), card.CompanyCode, card.CashBalance, card.SubsidyBalance, card.Quota, card.Deadline, card.PayCount);

            reader.PutCard(new StandInCard(0x55AA0102));
            var water = new CardReaderBussinessWaterControl(sender, CardPasswordType.TypeA, "FFFFFFFFFFFF");
            // Keys are loaded for sectors 1 through 15; sector 0 is not loaded.
            for (byte sector = 1; sector < 16; sector++)
            {
                water.Load(sector);
            }
            water.Register(new WaterControlParameterCard
            {
                Number = 70000,
                NickName = "水控",
                CompanyCode = 0xD370,
                Level = 1,
                CardType = WaterControlCard.WaterControlCardType.参数设置卡,
                Balance = 10m,
                LastPayDateTime = new DateTime(2026, 12, 18),
                DeviceConpanyCode = 0x0102,
                DeviceID = 5,
                Sector = 1,
                PasswordTypeA = "FFFFFFFFFFFF",
                DelayDeduction = 2,
                CurrentTime = new DateTime(2026, 12, 18, 10, 30, 0),
                LevelDetails = new List<WaterControlParameterCard.LevelDetail>
                {
                    new WaterControlParameterCard.LevelDetail { Level = 1, TimingAmount = 0.5m, TimingCycle = 60, TrafficAmount = 3.2m, TrafficCycle = 1m, MinimumAmount = 0.1m, Pattern = 1, FreeTime = 30 },
                    new WaterControlParameterCard.LevelDetail { Level = 2, TimingAmount = 0.8m, TimingCycle = 60, TrafficAmount = 4.5m, TrafficCycle = 1m, MinimumAmount = 0.2m, Pattern = 2, FreeTime = 10 },
                },
            });
            // The cast holds only because the card just registered was a
            // WaterControlParameterCard.
            var parameterCard = (WaterControlParameterCard)water.GetWaterControlCard();
            LogManager.InfoFormat("用水参数卡 卡号:{0} 名称:{1} 类型:{2} 余额:{3} 设备ID:{4} 参数时间:{5:yyyy-MM-dd HH:mm:ss}",
                parameterCard.Number, parameterCard.NickName.TrimEnd('\0'), parameterCard.CardType, parameterCard.Balance, parameterCard.DeviceID, parameterCard.CurrentTime);
            foreach (var level in parameterCard.LevelDetails)
            {
                LogManager.InfoFormat("  价格本{0}: 计时单价:{1}/{2}秒 计量单价:{3}/{4} 最低扣费:{5} 模式:{6} 免费时长:{7}",
                    level.Level, level.TimingAmount, level.TimingCycle, level.TrafficAmount, level.TrafficCycle, level.MinimumAmount, level.Pattern, level.FreeTime);
            }
            sender.Disconnect();
        }
    }
}
