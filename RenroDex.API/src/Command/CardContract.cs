/*
 * Converts between CustomerInfo and the three 16-byte blocks of a customer sector, using the
 * layout in the class summary with a checksum after each 3-byte number or balance. Decoding
 * records checksum failures in CalibrationError instead of throwing, so callers get the parsed
 * values plus an error text that stays empty when all checks pass. InitialPassword is the fixed
 * twelve-F key, while CustomPassword and Sector come from the constructor.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroDex.API.Command
{
    /// <summary>
    /// 客户卡的数据协议：客户信息扇区的三块数据
    /// 块0: [0..2] 客户编号 [3] 校验; 块1: [0..2] 现金余额 [3] 校验 [4..6] 补贴余额 [7] 校验(金额2位小数);
    /// 块2: [0..2] 信用额 [8..9] 上一次补贴的年月
    /// </summary>
    public class CardContract : ICardContract
    {
        public CardContract(string customPassword, int[] sector)
        {
            CustomPassword = customPassword;
            Sector = sector;
        }

        public string CustomPassword { get; private set; }

        public string InitialPassword
        {
            get { return "FFFFFFFFFFFF"; }
        }

        public int[] Sector { get; private set; }

        public string CalibrationError { get; private set; }

        public CustomerInfo Parse(List<List<byte>> blocks)
        {
            // Reset on every call, so the text covers only the latest blocks parsed.
            CalibrationError = string.Empty;
            if (blocks.Count < 3)
            {
                // Fewer than three blocks yield a default CustomerInfo with CalibrationError still
                // empty.
                return new CustomerInfo();
            }
            var b0 = blocks[0];
            var b1 = blocks[1];
            var b2 = blocks[2];
            if (b0.GetRange(0, 3).CardReaderCheckSum() != b0[3])
            {
                CalibrationError += "卡号校验错误;";
            }
            if (b1.GetRange(0, 3).CardReaderCheckSum() != b1[3])
            {
                CalibrationError += "现金校验错误;";
            }
            if (b1.GetRange(4, 3).CardReaderCheckSum() != b1[7])
            {
                CalibrationError += "补贴校验错误;";
            }
            // A zero byte b2[9] maps to default(DateTime), and encoding writes two zero bytes for
            // that default, so an unset subsidy date round-trips.
            return new CustomerInfo
            {
                Id = b0.GetRange(0, 3).ToInt32(),
                CashBalance = b1.GetRange(0, 3).ToDecimal(2),
                SubsidyBalance = b1.GetRange(4, 3).ToDecimal(2),
                Quota = b2.GetRange(0, 3).ToDecimal(2),
                LastSubsidyDate = b2[9] == 0 ? default(DateTime) : b2.GetRange(8, 2).ToDate()
            };
        }

        public List<List<byte>> Parse(CustomerInfo customer)
        {
            var b0 = new List<byte>();
            b0.AddRange(customer.Id.ToBytes(3));
            b0.Add(customer.Id.ToBytes(3).CardReaderCheckSum());

            var b1 = new List<byte>();
            b1.AddRange(customer.CashBalance.ToBytes(2, 3));
            b1.Add(customer.CashBalance.ToBytes(2, 3).CardReaderCheckSum());
            b1.AddRange(customer.SubsidyBalance.ToBytes(2, 3));
            b1.Add(customer.SubsidyBalance.ToBytes(2, 3).CardReaderCheckSum());

            var b2 = new List<byte>();
            // Quota is padded to 8 bytes so the subsidy year and month land at bytes 8–9, where
            // Parse reads them; every block is then padded to 16.
            b2.AddRange(customer.Quota.ToBytes(2, 3).PadRight(8));
            b2.AddRange(customer.LastSubsidyDate == default(DateTime) ? new byte[2] : customer.LastSubsidyDate.ToDateByte().SubByteArray(0, 2));

            return new[] { b0, b1, b2 }.Select(b => b.PadRight(16).ToList()).ToList();
        }
    }
}
