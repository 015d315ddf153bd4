/*
 * Turns one 16-byte trade record into TradeDetails: id from bytes 0–2, amount from 3–5 with two
 * decimals, pay count from 6–7 and mode from byte 8; bytes 9–15 are ignored.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using System.Collections.Generic;

namespace RenroDex.API.Command
{
    /// <summary>
    /// 设备数据转换
    /// </summary>
    public static class Transformation
    {
        /// <summary>
        /// 16字节的交易记录转换为交易明细
        /// </summary>
        public static ITradeDetails Parse(List<byte> record)
        {
            return new TradeDetails
            {
                Id = record.GetRange(0, 3).ToInt32(),
                Amount = record.GetRange(3, 3).ToDecimal(2),
                PayTimes = record.GetRange(6, 2).ToInt32(),
                Pattern = record[8]
            };
        }
    }
}
