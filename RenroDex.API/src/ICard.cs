namespace RenroDex.API
{
    /// <summary>
    /// 客户卡
    /// </summary>
    public interface ICard
    {
        string SerialNo { get; }

        bool Exist { get; }

        bool Initialized { get; }

        bool Blank { get; }

        /// <summary>
        /// 就绪卡片
        /// </summary>
        void Select();

        /// <summary>
        /// 初始化
        /// </summary>
        bool Initialize();

        /// <summary>
        /// 清除扇区信息
        /// </summary>
        bool Clear();
    }

    /// <summary>
    /// 客户卡业务
    /// </summary>
    public interface ICardBusiness
    {
        int GetCustomerId();

        CustomerInfo GetCustomerInfo();

        bool Register(CustomerInfo details);

        /// <summary>
        /// 充值
        /// </summary>
        bool Deposit(decimal money);

        /// <summary>
        /// 补贴
        /// </summary>
        bool Deposit(decimal money, bool isReset);

        bool Recharge(decimal balance);

        decimal GetTotalPayAmount();

        bool ClearTotalPayAmount();

        void Rollback();
    }
}
