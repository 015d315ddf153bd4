/*
 * Holds the field values of water-control cards: a base card plus a parameter card with per-level
 * billing settings and a collect card with consumption details. Setters enforce size limits: money
 * and flow values are multiplied by 100 and checked against either a three-byte ceiling or
 * ushort.MaxValue. Dates must not be before 2000-01-01, the nickname must fit in 6 GB2312 bytes,
 * and the password in 6 bytes. A value that breaks a limit throws ArgumentOutOfRangeException
 * naming the property, and the old value is kept. Only upper bounds are checked for numbers. Clone
 * gives a shallow copy of whichever subclass it is called on.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using System;
using System.Linq;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Models
{
    /// <summary>
    /// 水控机
    /// </summary>
    public class WaterControlCard : ICloneable
    {
        /// <summary>
        /// 卡片类型（初始化卡，参数设置卡，参数读取卡，采集卡，持卡人卡）
        /// </summary>
        public enum WaterControlCardType : Byte
        {
            /// <summary>
            /// Each card type is a one-byte code. The first six run from 0x01 to 0x06, and the user
            /// card uses 0xff.
            /// </summary>
            初始化卡 = 0x01,
            屏幕旋转卡 = 0x02,
            计量校准卡 = 0x03,
            参数设置卡 = 0x04,
            参数读取卡 = 0x05,
            采集卡 = 0x06,
            用户卡 = 0xff
        }

        /// <summary>
        /// This is whatever ToInt32 makes of three 0xff bytes. Number, Balance, DayAmountSum and
        /// MonthAmountSum use it as their ceiling.
        /// </summary>
        static int _3ByteMax = new byte[3] { 0xff, 0xff, 0xff }.ToInt32();

        private uint _number;

        private string _nickName;

        private decimal _balance;

        private decimal _dayAmountSum;

        private decimal _monthAmountSum;

        private DateTime _lastPayDateTime;

        private decimal _freeTrafficSum;

        /// <summary>
        /// 卡号
        /// </summary>
        public uint Number
        {
            get
            {
                return _number;
            }
            set
            {
                // The uint value is compared with the int ceiling after both are widened, so any
                // number above the ceiling is rejected.
                if (value > _3ByteMax)
                {
                    throw new ArgumentOutOfRangeException("Number");
                }

                _number = value;
            }
        }

        /// <summary>
        /// 昵称（6字节，GB2312编码）
        /// </summary>
        public string NickName
        {
            get
            {
                return _nickName;
            }
            set
            {
                // The limit is counted in GB2312 bytes, not characters. Three Chinese characters
                // at two bytes each fit in 6 bytes, but a fourth one throws; ASCII text can have
                // up to six characters. A null value fails inside GetBytes.
                if (System.Text.Encoding.GetEncoding("GB2312").GetBytes(value).Length > 6)
                {
                    throw new ArgumentOutOfRangeException("NickName");
                }

                _nickName = value;
            }
        }

        /// <summary>
        /// 运营公司代码
        /// </summary>
        public ushort CompanyCode { get; set; }

        /// <summary>
        /// 卡等级
        /// </summary>
        public byte Level { get; set; }

        /// <summary>
        /// 卡类型   
        /// </summary>
        public WaterControlCardType CardType { get; set; }

        /// <summary>
        /// 优惠时间总和
        /// </summary>
        public uint FreeTimeSum { get; set; }

        /// <summary>
        /// 优惠流量
        /// </summary>
        public decimal FreeTrafficSum
        {
            get
            {
                return _freeTrafficSum;
            }
            set
            {
                // The value is checked in hundredths. For example, 655.35 becomes 65535 and is
                // accepted, while 655.36 becomes 65536, exceeds ushort.MaxValue and throws.
                if (100 * value > ushort.MaxValue)
                {
                    throw new ArgumentOutOfRangeException("FreeTrafficSum");
                }

                _freeTrafficSum = value;
            }
        }

        /// <summary>
        /// 金额余额
        /// </summary>
        public decimal Balance
        {
            get
            {
                return _balance;
            }
            set
            {
                // This check is also in hundredths, but against the three-byte ceiling instead of
                // ushort.MaxValue. A balance of 1234.56 is compared as 123456.
                if (100 * value > _3ByteMax)
                {
                    throw new ArgumentOutOfRangeException("Balance");
                }

                _balance = value;
            }
        }

        /// <summary>
        /// 单日消费总金额
        /// </summary>
        public decimal DayAmountSum
        {
            get
            {
                return _dayAmountSum;
            }
            set
            {
                // This uses the same hundredths-against-three-byte-ceiling check as Balance.
                if (100 * value > _3ByteMax)
                {
                    throw new ArgumentOutOfRangeException("DayAmountSum");
                }

                _dayAmountSum = value;
            }
        }

        /// <summary>
        /// 单月消费总金额
        /// </summary>
        public decimal MonthAmountSum
        {
            get
            {
                return _monthAmountSum;
            }
            set
            {
                // This uses the same hundredths-against-three-byte-ceiling check as Balance.
                if (100 * value > _3ByteMax)
                {
                    throw new ArgumentOutOfRangeException("MonthAmountSum");
                }

                _monthAmountSum = value;
            }
        }

        /// <summary>
        /// 最后一次消费日期
        /// </summary>
        public DateTime LastPayDateTime
        {
            get
            {
                return _lastPayDateTime;
            }
            set
            {
                // Dates before 2000-01-01 are rejected. A card that never has this set still holds
                // default(DateTime), because the check runs only in the setter.
                if (value < new DateTime(2000, 1, 1))
                {
                    throw new ArgumentOutOfRangeException("LastPayDateTime");
                }

                _lastPayDateTime = value;
            }
        }
       
        /// <summary>
        /// 复制
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies the runtime type, so cloning a parameter card or collect card
            // yields that subclass. Reference members such as LevelDetails and Details are shared
            // between the copy and the original, not duplicated.
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// 水控机-参数卡
    /// </summary>
    public class WaterControlParameterCard : WaterControlCard
    {
        private DateTime _currentTime;

        private string _passwordTypeA;

        /// <summary>
        /// 运营公司代码是否启用
        /// </summary>
        public bool UseConpanyCode { get; set; } = true;

        /// <summary>
        /// 设备运营公司代码
        /// </summary>
        public ushort DeviceConpanyCode { get; set; }

        /// <summary>
        /// 设备ID
        /// </summary>
        public ushort DeviceID { get; set; }

        /// <summary>
        /// 校验卡扇区
        /// </summary>
        public byte Sector { get; set; }

        /// <summary>
        /// A类型密码
        /// </summary>
        public string PasswordTypeA
        {
            get
            {
                return _passwordTypeA;
            }
            set
            {
                // The limit applies to the byte count after HexToBytes converts the text, not to
                // the length of the string. The hex text itself is what gets stored.
                if (value.HexToBytes().Count() > 6)
                {
                    throw new ArgumentOutOfRangeException("PasswordTypeA");
                }

                _passwordTypeA = value;
            }
        } 

        /// <summary>
        /// 延时扣费模式 0：使用原来的逻辑（默认值）1：终端使用新逻辑，有延时扣费，提前扣费等级
        /// </summary>
        public byte DelayDeduction { get; set; }

        /// <summary>
        /// 当前时间
        /// </summary>
        public DateTime CurrentTime
        {
            get
            {
                return _currentTime;
            }
            set
            {
                // This uses the same 2000-01-01 lower bound as LastPayDateTime.
                if (value < new DateTime(2000, 1, 1))
                {
                    throw new ArgumentOutOfRangeException("CurrentTime");
                }

                _currentTime = value;
            }
        }

        /// <summary>
        /// 计费模式
        /// </summary>
        public System.Collections.Generic.List<LevelDetail> LevelDetails { get; set; }

        /// <summary>
        ///  计费模式
        /// </summary>
        public class LevelDetail
        {
            /// <summary>
            /// The decimal fields in LevelDetail are each guarded by their setter. Multiplied by
            /// 100, a value must fit in ushort.MaxValue, so 655.35 is the largest accepted value.
            /// </summary>
            private decimal _monthlyAmountLimit;

            private decimal _dayAmountLimit;

            private decimal _timingAmount;

            private decimal _trafficAmount;

            private decimal _trafficCycle;

            private decimal _minimumAmount;

            private decimal _freeTraffic;

            /// <summary>
            /// 卡等级
            /// </summary>
            public byte Level { get; set; }

            /// <summary>
            /// 月消费金额限制
            /// </summary>
            public decimal MonthlyAmountLimit
            {
                get
                {
                    return _monthlyAmountLimit;
                }
                set
                {
                    // For example, a monthly limit of 500.00 is checked as 50000 and passes. A
                    // limit of 700.00 is checked as 70000 and throws.
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("MonthlyAmountLimit");
                    }

                    _monthlyAmountLimit = value;
                }
            }

            /// <summary>
            /// 日消费金额限制（当日消费总金额大于此值并且进入扣费流程时，扣费失败）
            /// </summary>
            public decimal DayAmountLimit
            {
                get
                {
                    return _dayAmountLimit;
                }
                set
                {
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("DayAmountLimit");
                    }

                    _dayAmountLimit = value;
                }
            }

            /// <summary>
            /// 计时金额/交易量
            /// </summary>
            public decimal TimingAmount
            {
                get
                {
                    return _timingAmount;
                }
                set
                {
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("TimingAmount");
                    }

                    _timingAmount = value;
                }
            }

            /// <summary>
            /// 计流量金额/交易量
            /// </summary>
            public decimal TrafficAmount
            {
                get
                {
                    return _trafficAmount;
                }
                set
                {
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("TrafficAmount");
                    }

                    _trafficAmount = value;
                }
            }

            /// <summary>
            /// 计时周期（值单位为10ms）
            /// </summary>
            public ushort TimingCycle { get; set; }

            /// <summary>
            /// 计流量周期数（值单位为Litre）
            /// </summary>
            public decimal TrafficCycle
            {
                get
                {
                    return _trafficCycle;
                }
                set
                {
                    // The cycle in litres is checked in hundredths as well, so it can be at most
                    // 655.35.
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("TrafficCycle");
                    }

                    _trafficCycle = value;
                }
            }

            /// <summary>
            /// 最低消费
            /// </summary>
            public decimal MinimumAmount
            {
                get
                {
                    return _minimumAmount;
                }
                set
                {
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("MinimumAmount");
                    }

                    _minimumAmount = value;
                }
            }

            /// <summary>
            /// 模式类型（高7位表示计时模式：0=未选择，1=计时优惠，2=计时计费，3=计流计价，低5位表示计量模式：0=未选择，1=定时成交，2=定量成交，3=保留，4=冷水模式，5=热水模式，6=工业模式）
            /// </summary>
            public byte Pattern { get; set; }

            /// <summary>
            /// 优惠时间
            /// </summary>
            public uint FreeTime { get; set; }

            /// <summary>
            /// 优惠流量
            /// </summary>
            public decimal FreeTraffic
            {
                get
                {
                    return _freeTraffic;
                }
                set
                {
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("FreeTraffic");
                    }

                    _freeTraffic = value;
                }
            }
        }

    }

    /// <summary>
    /// 水控机-采集卡
    /// </summary>
    public class WaterControlCollectCard : WaterControlCard
    {
        /// <summary>
        /// 起始设备ID
        /// </summary>
        public ushort StartDeviceID { get; set; }

        /// <summary>
        /// 结束设备ID
        /// </summary>
        public ushort EndDeviceID { get; set; }

        /// <summary>
        /// 消费明细
        /// </summary>
        public System.Collections.Generic.List<Detail> Details { get; set; }

        /// <summary>
        /// 消费
        /// </summary>
        public class Detail
        {
            /// <summary>
            /// Both decimal fields of Detail use the same hundredths-within-ushort.MaxValue limit
            /// as the level settings.
            /// </summary>
            private decimal _traffic;

            private decimal _amount;

            /// <summary>
            /// 设备ID
            /// </summary>
            public ushort DeviceID { get; set; }

            /// <summary>
            /// 交易流量（Litre）
            /// </summary>
            public decimal Traffic
            {
                get
                {
                    return _traffic;
                }
                set
                {
                    // For example, a traffic of 12.5 litres is checked as 1250. Any value over
                    // 655.35 throws.
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("Traffic");
                    }

                    _traffic = value;
                }
            }

            /// <summary>
            /// 交易金额
            /// </summary>
            public decimal Amount
            {
                get
                {
                    return _amount;
                }
                set
                {
                    // The transaction amount is bounded the same way, so it can be at most 655.35.
                    if (100 * value > ushort.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("Amount");
                    }

                    _amount = value;
                }
            }
        }
    }
}
