using System;

namespace RenroDex.API
{
    /// <summary>
    /// 客户信息
    /// </summary>
    public class CustomerInfo
    {
        /// <summary>
        /// 客户编号
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 现金余额
        /// </summary>
        public decimal CashBalance { get; set; }

        /// <summary>
        /// 补贴余额
        /// </summary>
        public decimal SubsidyBalance { get; set; }

        /// <summary>
        /// 信用额
        /// </summary>
        public decimal Quota { get; set; }

        /// <summary>
        /// 上一次补贴的发放日期
        /// </summary>
        public DateTime LastSubsidyDate { get; set; }

        /// <summary>
        /// 复制一份客户信息
        /// </summary>
        public CustomerInfo Clone()
        {
            return (CustomerInfo)MemberwiseClone();
        }
    }
}
