/*
 * Reads, writes and checks a fixed three-block customer record on a card through an
 * ICardReaderContract built over the supplied ISender. The record lives in blocks sector*4 to
 * sector*4+2 of the configured sector, so sector 1 gives blocks 4, 5 and 6. The sector's fourth
 * block, sector*4+3, holds the password that ReSetPassword rewrites and CheckCardPassword probes.
 * The key type, password and sector given to the constructor are shared by every instance method.
 * The explicit ICardReader Read and Write members pass raw block numbers straight through. Load
 * and ReLoad hand a password to the contract, and the read and write calls then name only the key
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FENLAVIA.Hardware.SDK.Core.DataInteraction;
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Contract;
using RenroDex.API;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Business
{
    public class CardReaderBussiness:ICardReaderBussiness, ICardReader
    {
        #region [  Fields ]

        protected ICardReaderContract _cardReaderContract;
        /// <summary>
        /// Sector used by the parameterless overloads and by GetStandardCard, Register,
        /// GetCompanyCode and GetCardNumber; each block address is _sector * 4 plus an offset, cast
        /// to byte.
        /// </summary>
        protected byte _sector;
        protected CardPasswordType _type;
        /// <summary>
        /// Hex string that Load turns into bytes; ReLoad loads another password without replacing
        /// this one.
        /// </summary>
        protected string _password;
        protected ISender _sender;

        #endregion
        #region  [ Constructor ]
        public CardReaderBussiness(ISender sender,CardPasswordType type, string password, byte sector = 1)
        {
            // The sender is checked before anything is stored, so a null sender throws a plain
            // Exception and no contract is created.
            if (sender.IsNull())
            {
                throw new Exception("必须提供数据交互模块的实例");
            }
           
            _sector = sector;
            _type = type;
            _password = password;
            _sender = sender;
            // Each instance builds its own contract over the given sender, and all card traffic
            // below goes through it.
            _cardReaderContract = new CardReaderContract(_sender, false);
        }

        #endregion
        #region  [ Functions ]

        #region  [ Utility ]
        public virtual void Beep()
        {
            _cardReaderContract.Beep();
        }
        /// <summary>
        /// Loads the password to read or write cards
        /// </summary>
        public virtual void Load()
        {
            // Calls the byte overload with the stored sector; a bare Load() call binds here rather
            // than to Load(byte sector = 1), because C# prefers the overload that needs no omitted
            // optional arguments.
            Load(_sector);
        }
         /// <summary>
        /// Loads the password to read or write cards
        /// </summary>
        public virtual void ReLoad(string newpassword)
        {
            // Uses the stored sector but the given password; _password is left unchanged, so a
            // later Load() goes back to the constructor's password.
            ReLoad(newpassword,_sector);
        }
        /// <summary>
        /// Loads the password to read or write cards
        /// </summary>
        /// <param name="sector"></param>
         public virtual void Load(byte sector = 1)
        {
            // The key type chosen in the constructor is sent with the password bytes, and Read and
            // Write use the same type.
            _cardReaderContract.LoadPassword(_type, sector, _password.HexToBytes());
        }
                /// <summary>
        /// Loads the password to read or write cards
        /// </summary>
        /// <param name="sector"></param>
        public virtual void ReLoad(string newpassword,byte sector = 1)
        {
            _cardReaderContract.LoadPassword(_type, sector, newpassword.HexToBytes());
        }
        #endregion
        /// <summary>
        /// Gets standard chunk information
        /// </summary>
        /// <returns></returns>
        public virtual StandardCard GetStandardCard()
        {
            List<List<byte>> blockDatas = new List<List<byte>>();
            // Blocks are read in offset order 0, 1, 2 and appended in that order, so blockDatas[i]
            // is block _sector*4+i.
            for (int i = 0; i < 3; i++)
            {
                IEnumerable<byte> data = new List<byte>();
                _cardReaderContract.Read(_type, (byte)(_sector * 4 + i), out  data);
                // If Read hands back anything other than a List<byte>, the as cast yields null,
                // which the check below turns into a null result.
                blockDatas.Add(data as List<byte>);
            }
            // Any missing or empty block makes the whole record unreadable, so null is returned
            // instead of a partial card.
            if (blockDatas.IsNullOrNoItems() || blockDatas.Count < 3 || blockDatas.Any(t => t.IsNullOrNoItems()))
            {
                return null;
            }
            // A block 0 made only of zero bytes counts as an unregistered card and also yields
            // null, before any checksum is tested.
            if (!blockDatas[0].Any(t => t != 0))
            {
                return null;
            }
            StandardCard detail = new StandardCard();
            var b0 = blockDatas[0];
            // Block 0 layout: bytes 0–2 card number with checksum in byte 3, bytes 4–12 the GB2312
            // name, bytes 13–14 company code, byte 15 level and type. A bad number checksum throws
            // rather than returning null.
            if (b0.GetRange(0, 3).CardReaderCheckSum() != b0[3])
            {
                throw new Exception("卡号校验错误;");
            }
            detail.Number = b0.GetRange(0, 3).ToInt32();
            // The name always spans all 9 bytes, so any padding Register added is part of the
            // decoded string.
            detail.Name = Encoding.GetEncoding("GB2312").GetString(b0.GetRange(4, 9).ToArray());
            detail.CompanyCode = b0.GetRange(13, 2).ToInt32();
            // Byte 15 packs two 4-bit values: 0x23 gives level 2 from the high nibble and type 3
            // from the low nibble.
            detail.Leve = b0[15] >> 4;
            detail.Type = b0[15] & 15;
            // Block 1 layout: cash in bytes 0–2 with checksum in 3, subsidy in 4–6 with checksum
            // in 7, last pay date 8–10, meal times 11, pay count 13–14 guarded by an XOR check in
            // 15. All three checks run before any block 1 field is assigned.
            var b1 = blockDatas[1];
            if (b1.GetRange(0, 3).CardReaderCheckSum() != b1[3])
            {
                throw new Exception("现金校验错误;");
            }
             if (b1.GetRange(4, 3).CardReaderCheckSum() != b1[7])
            {
                throw new Exception("补贴校验错误;");
            }
             if (b1.GetRange(13, 2).CardReaderCheckXor() != b1[15])
             {
                 throw new Exception("消费次数校验错误;");
             }
            // Amounts are read with two decimal places, matching the ToBytes(2, 3) encoding that
            // Register writes.
            detail.CashBalance = b1.GetRange(0, 3).ToDecimal(2);
            detail.SubsidyBalance = b1.GetRange(4, 3).ToDecimal(2);
            detail.LastPayDate = b1.GetRange(8, 3).ToDate();
            detail.MealTimes = b1[11];
            detail.PayCount = b1.GetRange(13, 2).ToInt32();
            // Block 2 has no checks: quota 0–2, Foregift 3–4, deadline 5–7, last subsidy date as
            // only bytes 8–9, discount flag 10 and rate 11.
            var b2 = blockDatas[2];
            detail.Quota = b2.GetRange(0, 3).ToDecimal(2);
            detail.Foregift = b2.GetRange(3, 2).ToInt32();
            detail.Deadline = b2.GetRange(5, 3).ToDate();
            detail.LastSubsidyDate = b2.GetRange(8, 2).ToDate();
            // Any nonzero byte counts as true.
            detail.IsDiscount = Convert.ToBoolean(b2[10]);
            detail.DiscountRate = b2[11];
            return detail;

        }
        /// <summary>
        /// Register card
        /// </summary>
        /// <returns></returns>
        public virtual bool Register(StandardCard standardCard)
        {
            if (standardCard == null)
            {
                throw new ArgumentNullException("standardCard");
            }
            // Both balances must lie within 0 to 80000 inclusive; anything else is rejected before
            // encoding or writing starts.
            if (standardCard.CashBalance < 0 || standardCard.CashBalance > 80000
                || standardCard.SubsidyBalance < 0 || standardCard.SubsidyBalance > 80000)
            {
                throw new Exception("金额错误错误(0~80000)");
            }
            // Card number 0 is rejected, as is any value above 1200000; 1200000 itself is
            // accepted.
            if (standardCard.Number == 0 || standardCard.Number > 1200000)
            {
                throw new ArgumentOutOfRangeException("卡号范围1-1200000");
            }
            // The name is measured in GB2312 bytes, not characters, because block 0 reserves
            // exactly 9 bytes for it.
            if (Encoding.GetEncoding("GB2312").GetBytes(standardCard.Name).Length > 9)
            {
                throw new ArgumentOutOfRangeException("姓名超出9个字节");
            }
            List<List<byte>> sectorDatas = new List<List<byte>>();
            List<byte> blockData = new List<byte>();
            // Block 0 is built to 16 bytes: 3 number, 1 checksum, 9 padded name, 2 company code
            // and 1 packed level/type byte, mirroring what GetStandardCard reads.
            blockData.AddRange(standardCard.Number.ToBytes(3));
            blockData.Add((standardCard.Number.ToBytes(3)).CardReaderCheckSum());
            blockData.AddRange(Encoding.GetEncoding("GB2312").GetBytes(standardCard.Name).PadRight(9));
            blockData.AddRange(standardCard.CompanyCode.ToBytes(2));
            // Convert.ToByte throws OverflowException when the packed value exceeds 255, for
            // example with a level of 16.
            blockData.Add(Convert.ToByte((standardCard.Leve << 4) | standardCard.Type));
            sectorDatas.Add(blockData);

            // Block 1 holds each balance followed by its own checksum, then the pay date, meal
            // times, a zero filler at byte 12, the pay count, and its XOR check in byte 15.
            blockData = new List<byte>();
            blockData.AddRange(standardCard.CashBalance.ToBytes(2, 3));
            blockData.Add((standardCard.CashBalance.ToBytes(2, 3)).CardReaderCheckSum());
            blockData.AddRange(standardCard.SubsidyBalance.ToBytes(2, 3));
            blockData.Add((standardCard.SubsidyBalance.ToBytes(2, 3)).CardReaderCheckSum());
            blockData.AddRange(standardCard.LastPayDate.ToDateByte());
            blockData.Add(Convert.ToByte(standardCard.MealTimes));
            blockData.Add(0x00);
            blockData.AddRange(standardCard.PayCount.ToBytes(2));
            blockData.Add((standardCard.PayCount.ToBytes(2)).CardReaderCheckXor());
            sectorDatas.Add(blockData);

            // Block 2 keeps only the first two date bytes for the last subsidy date and ends with
            // four zero bytes to fill the block.
            blockData = new List<byte>();
            blockData.AddRange(standardCard.Quota.ToBytes(2, 3));
            blockData.AddRange(standardCard.Foregift.ToBytes(2));
            blockData.AddRange(standardCard.Deadline.ToDateByte());
            blockData.AddRange(standardCard.LastSubsidyDate.ToDateByte().SubByteArray(0, 2));
            blockData.Add(Convert.ToByte(standardCard.IsDiscount));
            blockData.Add(Convert.ToByte(standardCard.DiscountRate));
            blockData.AddRange(new byte[4]);
            sectorDatas.Add(blockData);

            //写入
            bool result = true;
            for (int i = 0; i < 3; i++)
            {
                // &= does not short-circuit, so all three blocks are written even after a failure,
                // and true is returned only when every write succeeded.
                result &= _cardReaderContract.Write(_type,(byte)(_sector * 4 + i), sectorDatas[i]);
            }

            return result;
        }
        /// <summary>
        /// 清楚产商数据
        /// </summary>
        /// <returns></returns>
        public virtual bool Clear()
        {
            return Clear(_sector);
        }
        /// <summary>
        /// 清楚产商数据
        /// </summary>
        /// <param name="sector">扇区(1,2)</param>
        /// <returns></returns>
        public virtual bool Clear(byte sector = 1)
        {
            bool result = true;
            for (int i = 0; i < 3; i++)
            {
                // Passes null data for each of the three data blocks and leaves the password block
                // sector*4+3 alone; true only if all three writes report success.
                result &= _cardReaderContract.Write(_type, (byte)(sector * 4 + i), null);
            }
            return result;
        }
        /// <summary>
        /// 获取标准卡序列号(十六进制)
        /// </summary>
        /// <returns></returns>
        public virtual string GetSerialNo()
        {
            IEnumerable<byte> serialNo = null;
            if (_cardReaderContract.ReadSerialNo(out serialNo))
            {
                // On success the hex text is left-padded with spaces to at least 4 characters; a
                // failed read gives an empty string, not null.
                return serialNo.ToHexString().PadLeft(4);
            }
            return string.Empty;
        }
        /// <summary>
        /// Gets the company code.
        /// </summary>
        /// <returns></returns>
        public virtual int GetCompanyCode()
        {
            IEnumerable<byte> blockData = new List<byte>();
            if (_cardReaderContract.Read(_type,(byte)(_sector * 4), out blockData))
            {
                // Only block 0 is read, and bytes 13–14 are taken directly because the company
                // code carries no checksum; a failed read returns 0.
                return (blockData as List<byte>).GetRange(13, 2).ToInt32();
            }
            return 0;
        }
        /// <summary>
        /// Gets  the card number.
        /// </summary>
        /// <returns></returns>
        public virtual int GetCardNumber()
        {
            IEnumerable<byte> blockData = new List<byte>();
            if (_cardReaderContract.Read(_type,(byte)(_sector * 4), out blockData))
            {
                var b0 = blockData as List<byte>;
                if (b0.GetRange(0, 3).CardReaderCheckSum() != b0[3])
                {
                    throw new Exception("卡号校验错误;");
                }
                // A failed read returns 0, which Register never accepts as a card number, while a
                // checksum mismatch still throws.
                return b0.GetRange(0, 3).ToInt32();
            }
            return 0;
        }
        /// <summary>
        /// 修改标准卡密码
        /// </summary>
        /// <param name="newPassword">12位十六进制密码</param>
        /// <param name="sector">扇区(1,2)</param>
        /// <returns></returns>
        public virtual bool ReSetPassword(string newPassword, byte sector = 1)
        {
            // Only the string length is checked. Twelve hex digits give six bytes, so with the ten
            // fixed bytes the block written is 16 bytes long.
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length != 12)
            {
                throw new Exception("The new password must be provided and must be 12 digits in length");
            }
            List<byte> blockData = new List<byte>();
            blockData.AddRange(newPassword.HexToBytes());
            blockData.AddRange(new byte[] { 0xff, 0x07, 0x80, 0x69, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff });
            // Writes to the sector's fourth block, 4*sector+3 (block 7 for sector 1), not to the
            // data blocks.
            return _cardReaderContract.Write(_type, (byte)(4 * sector + 3), blockData);
        }
        /// <summary>
        /// 修改标准卡密码
        /// </summary>
        /// <param name="newPassword">12位十六进制密码</param>
        /// <returns></returns>
        public virtual bool ReSetPassword(string newPassword)
        {
            return ReSetPassword(newPassword,_sector);
        }
        /// <summary>
        /// 检查扇区密码是否正确
        /// </summary>
        /// <returns></returns>
        public virtual bool CheckCardPassword()
        {
            return CheckCardPassword(_sector);
        }
        /// <summary>
        /// 检查扇区密码是否正确
        /// </summary>
        /// <param name="sector">扇区(1,2)</param>
        /// <returns></returns>
        public virtual bool CheckCardPassword(byte sector = 1)
        {
            IEnumerable<byte> blockData = new List<byte>();
            // The password counts as correct when the reader can read the sector's fourth block;
            // the data itself is discarded.
            return _cardReaderContract.Read(_type, (byte)(4 * sector + 3), out blockData);
        }
        #endregion

        #region  [ ICardReader ]
        Tuple<bool, List<byte>> ICardReader.GetSerialNumber()
        {
            IEnumerable<byte> serialNo;
            var result = _cardReaderContract.ReadSerialNo(out serialNo);
            // The ?. operator turns a null serial number into a null list in the tuple instead of
            // throwing.
            return Tuple.Create(result, serialNo?.ToList());
        }

        void ICardReader.Load(int sector, string password)
        {
            // The int sector is cast to byte, so values above 255 wrap; the password is loaded as
            // given and _password is not changed.
            ReLoad(password, (byte)sector);
        }

        Tuple<bool, List<byte>> ICardReader.Read(int block)
        {
            IEnumerable<byte> blockData;
            // Unlike the other methods, the block number is used as is, with no sector arithmetic.
            var result = _cardReaderContract.Read(_type, (byte)block, out blockData);
            return Tuple.Create(result, blockData?.ToList());
        }

        bool ICardReader.Write(int block, List<byte> data)
        {
            return _cardReaderContract.Write(_type, (byte)block, data);
        }
        #endregion

    }
}
