/*
 * Declares a trade-details contract whose Id, decimal Amount, PayTimes and Pattern are all
 * readable and writable.
 */
namespace RenroDex.API
{
    public interface ITradeDetails
    {
        int Id { set; get; }

        decimal Amount { set; get; }

        int PayTimes { set; get; }

        int Pattern { set; get; }
    }
}
