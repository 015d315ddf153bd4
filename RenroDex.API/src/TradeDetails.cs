/*
 * Settable ITradeDetails holding one trade record's id, amount, pay count and pattern.
 */
namespace RenroDex.API
{
    /// <summary>
    /// 交易明细
    /// </summary>
    public class TradeDetails : ITradeDetails
    {
        public int Id { set; get; }

        public decimal Amount { set; get; }

        public int PayTimes { set; get; }

        public int Pattern { set; get; }
    }
}
