using System;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Models
{
    /// <summary>
    /// 标准卡
    /// </summary>
    public class StandardCard : ICloneable
    {
        /// <summary>
        /// 卡号
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 姓名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 运营公司代码
        /// </summary>
        public int CompanyCode { get; set; }

        /// <summary>
        /// 卡类型
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// 卡等级
        /// </summary>
        public int Leve { get; set; }

        /// <summary>
        /// 押金
        /// </summary>
        public int Foregift { get; set; }

        /// <summary>
        /// 信用额
        /// </summary>
        public decimal Quota { get; set; }

        /// <summary>
        /// 这张卡的有效期
        /// </summary>
        public DateTime Deadline { get; set; }

        /// <summary>
        /// 金额余额
        /// </summary>
        public decimal CashBalance { get; set; }

        /// <summary>
        /// 补助余额
        /// </summary>
        public decimal SubsidyBalance { get; set; }

        private DateTime _lastSubsidyDate = DateTime.Now.AddMonths(-1);

        /// <summary>
        /// 上一次补助的发放日期
        /// </summary>
        public DateTime LastSubsidyDate
        {
            get
            {
                return _lastSubsidyDate;
            }
            set
            {
                _lastSubsidyDate = value;
            }
        }

        /// <summary>
        /// 消费次数
        /// </summary>
        public int PayCount { get; set; }

        /// <summary>
        /// 上一次消费
        /// </summary>
        public DateTime LastPayDate { get; set; }

        /// <summary>
        /// 当日就餐次数
        /// </summary>
        public int MealTimes { get; set; }

        /// <summary>
        /// 是否折扣
        /// </summary>
        public bool IsDiscount { get; set; }

        private int _discountRate = 100;

        /// <summary>
        /// 折扣比率
        /// </summary>
        public int DiscountRate
        {
            get
            {
                if (_discountRate <= 0 || _discountRate > 100)
                {
                    _discountRate = 100;
                }

                return _discountRate;
            }
            set
            {
                if (_discountRate <= 0 || _discountRate > 100)
                {
                    _discountRate = 100;
                }

                _discountRate = value;
            }
        }

        /// <summary>
        /// 复制
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
