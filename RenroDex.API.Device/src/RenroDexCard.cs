/*
 * Wraps an ICardReader to manage a sector-based card whose sector list and passwords come from an
 * ICardContract. Every read or write first calls Load with a sector and a password, then addresses
 * a block as sector * 4 + offset, with offset 3 being the sector's trailer. Select probes presence
 * and state, Initialize writes trailers under the contract's initial password, and Clear zeroes
 * data blocks. The customer record lives in blocks 0 to 2 of the first configured sector and is
 * cached in _customerInfo. The money operations write a block, read the wallet back, and call
 * Rollback when the card holds neither the old nor the new value.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroDex.API.Device
{
    public class RenroDexCard : ICardBusiness, ICard
    {
        private readonly ICardReader _reader;
        private readonly string _customPassword;
        /// <summary>
        /// Sector numbers from the contract: index 0 holds the customer record and wallet, and
        /// index 1 holds the total pay amount, so GetTotalPayAmount and ClearTotalPayAmount need at
        /// least two entries.
        /// </summary>
        private readonly int[] _sector;

        /// <summary>
        /// Last customer record read or confirmed. Select resets it to null, and the money methods
        /// load it on demand. Rollback restores the card to it.
        /// </summary>
        private CustomerInfo _customerInfo;

        public ICardContract CardContract { get; private set; }
        public string SerialNo { get; private set; }
        public bool Exist { get; private set; }
        public bool Initialized { get; private set; }
        /// <summary>
        /// Set by Select: true when the first three bytes of the first customer block are all zero.
        /// </summary>
        public bool Blank { get; private set; }

        public RenroDexCard(ICardReader reader, ICardContract cardContract)
        {
            _reader = reader;
            CardContract = cardContract;
            _customPassword = CardContract.CustomPassword;
            _sector = CardContract.Sector;

        }

        #region 卡状态

        /// <summary>
        /// 就绪卡片
        /// </summary>
        public void Select()
        {
            // The cache is dropped first, so data from a previous card is never used for the one
            // now under the reader.
            _customerInfo = null;
            var serialNo = _reader.GetSerialNumber();
            if (!serialNo.Item1)
            {
                // On this path only Exist and the cache change; Initialized, Blank and SerialNo
                // keep their previous values.
                Exist = false;
                return;
            }

            Exist = true;
            SerialNo = serialNo.Item2.ToHexString();

            _reader.Load(_sector[0], _customPassword);
            // For example, if the first sector is 2, this reads block 8, its first data block.
            var blockAddr = _sector[0] * 4;
            var result = _reader.Read(blockAddr);

            if (!result.Item1)
            {
                Initialized = false;
                return;
            }
            Initialized = true;
            // These are the same three bytes GetCustomerId turns into the customer id, so a
            // nonzero byte means a record is present.
            if (result.Item2.GetRange(0, 3).Any(t => t > 0))
            {
                Blank = false;
                return;
            }

            Blank = true;
        }


        #region 初始化

        /// <summary>
        /// 初始化指定扇区
        /// </summary>
        /// <param name="sector"></param>
        /// <param name="password"></param>
        public bool Initialize(int sector, List<byte> password)
        {
            //验证初始密码
            _reader.Load(sector, CardContract.InitialPassword);
            // The password list is written to the trailer block, for example block 7 for sector 1,
            // and the write result is the method's result.
            var blockAddr = sector * 4 + 3;
            return _reader.Write(blockAddr, password);
        }

        /// <summary>
        /// 初始化扇区
        /// </summary>
        /// <param name="sectors"></param>
        public bool Initialize(int[] sectors)
        {
            // The trailer is the custom password bytes followed by ten fixed bytes, built once and
            // reused for every sector.
            var pwdBytes = new List<byte>();
            pwdBytes.AddRange(_customPassword.HexToBytes()); //自定义密码
            pwdBytes.AddRange(new byte[] { 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });//控制位/出厂密码
            var failCount = 0;
            foreach (var sector in sectors)
            {
                //执行初始化
                _reader.Load(sector, CardContract.InitialPassword);
                var blockAddr = sector * 4;
                //是否初始化
                var result = _reader.Read(blockAddr);
                // The read under the initial password decides whether the sector is still writable
                // with it. A failed read counts as a failure without any write.
                if (result.Item1)
                {
                    //初始化某一扇区
                    blockAddr = sector * 4 + 3;
                    if (!_reader.Write(blockAddr, pwdBytes))
                    {
                        failCount++;
                    }
                }
                else
                {
                    failCount++;
                }
            }
            // True when at least one sector succeeded; for example, 3 sectors with 1 failure give
            // 3 != 1, so true. An empty array gives 0 != 0, so false.
            return sectors.Length != failCount;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public bool Initialize()
        {
            //合成需要写入密码扇区的16字节数组
            var pwdBytes = new List<byte>();
            pwdBytes.AddRange(_customPassword.HexToBytes()); //自定义密码
            pwdBytes.AddRange(new byte[] { 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });//控制位/出厂密码

            // All stops at the first sector whose write fails, so later sectors are not
            // initialized. An empty sector list returns true.
            return _sector.All(i => Initialize(i, pwdBytes));
        }
        #endregion


        #region 清理

        /// <summary>
        /// 清理扇区前三块数据
        /// </summary>
        /// <param name="sector"></param>
        public bool Clear(int sector)
        {
            //执行清理
            _reader.Load(sector, _customPassword);
            var result = true;
            //保留用户密码
            for (var j = 0; j < 3; j++)
            {
                // Only blocks 0 to 2 are written, so the trailer and its custom password stay. The
                // Write call comes before && result, so a failed block does not skip the remaining
                // ones.
                var blockAddr = sector * 4 + j;
                //清理内容
                result = _reader.Write(blockAddr, new List<byte> { 0x00 }) && result;
            }
            return result;
        }

        /// <summary>
        /// 清除扇区信息
        /// </summary>
        public bool Clear()
        {
            // Any stops at the first sector that fails to clear, so later sectors are left
            // untouched. An empty list returns true.
            return !_sector.Where(s => !Clear(s)).Any();
        }

        #endregion

        #endregion

        #region 客户端操作

        /// <summary>
        /// 获取客户编号
        /// </summary>
        /// <returns></returns>
        public int GetCustomerId()
        {
            _reader.Load(_sector[0], _customPassword);
            var blockAddr = _sector[0] * 4;
            var result = _reader.Read(blockAddr);
            if (result.Item1)
            {
                // The id is the first three bytes of the block; 0 is returned when the read fails.
                return result.Item2.GetRange(0, 3).ToInt32();
            }
            return 0;
        }

        /// <summary>
        /// 获取客户信息
        /// </summary>
        public CustomerInfo GetCustomerInfo()
        {
            _reader.Load(_sector[0], _customPassword);
            var content = new List<List<byte>>();
            for (var j = 0; j < 3; j++)
            {
                var blockAddr = _sector[0] * 4 + j;
                var result = _reader.Read(blockAddr);
                // Blocks that fail to read are skipped, so Parse may get fewer than three entries,
                // and the later blocks shift to lower indexes.
                if (result.Item1)
                {
                    content.Add(result.Item2);
                }
            }
            _customerInfo = CardContract.Parse(content);
            return _customerInfo;
        }

        private Tuple<decimal, decimal> GetWallet()
        {
            var cashBalance = new decimal(0);
            var subsidyBalance = new decimal(0);
            _reader.Load(_sector[0], _customPassword);
            // The wallet is block 1 of the first sector: cash comes from bytes 0 to 2 and subsidy
            // from bytes 4 to 6. Both stay 0 if the read fails.
            const int j = 1;
            {
                var blockAddr = _sector[0] * 4 + j;
                var result = _reader.Read(blockAddr);
                if (result.Item1)
                {
                    var bytes = result.Item2;
                    cashBalance = bytes.GetRange(0, 3).ToDecimal(2);
                    subsidyBalance = bytes.GetRange(4, 3).ToDecimal(2);
                }
            }
            return Tuple.Create(cashBalance, subsidyBalance);
        }

        /// <summary>
        /// 获取客户信息
        /// </summary>
        public CustomerInfo GetCustomerInfo(out string calibrationError)
        {
            var customerInfo = GetCustomerInfo();
            // Read after GetCustomerInfo, so it reflects the Parse call just made.
            calibrationError = CardContract.CalibrationError;
            return customerInfo;
        }

        public decimal GetTotalPayAmount()
        {
            decimal amount = 0;
            // The total pay amount is block 2 of the second configured sector, taken from its
            // first three bytes; it is 0 if the read fails.
            _reader.Load(_sector[1], _customPassword);
            const int j = 2;
            var blockAddr = _sector[1] * 4 + j;
            var result = _reader.Read(blockAddr);
            if (result.Item1)
            {
                var bytes = result.Item2;
                amount = bytes.GetRange(0, 3).ToDecimal(2);
            }
            return amount;
        }

        public bool ClearTotalPayAmount()
        {
            _reader.Load(_sector[1], _customPassword);
            const int j = 2;
            var blockAddr = _sector[1] * 4 + j;
            // Writes a single zero byte to the same block GetTotalPayAmount reads.
            return _reader.Write(blockAddr, new List<byte> { 0x00 });
        }

        /// <summary>
        /// 登记客户信息
        /// </summary>
        /// <param name="details"></param>
        public bool Register(CustomerInfo details)
        {
            _reader.Load(_sector[0], _customPassword);
            var contents = CardContract.Parse(details);
            for (var i = 0; i < contents.Count; i++)
            {
                var blockAddr = _sector[0] * 4 + i;
                // Empty block contents are skipped, so those blocks keep what the card already
                // held. Individual write results are ignored, and the read-back below decides the
                // outcome.
                if (contents[i].Count != 0)
                {
                    _reader.Write(blockAddr, contents[i]);
                }
            }
            // The read-back replaces the cache even when verification fails. Only Id, CashBalance
            // and Quota are compared.
            _customerInfo = GetCustomerInfo();
            var result = _customerInfo.Id == details.Id && _customerInfo.CashBalance == details.CashBalance &&
                         _customerInfo.Quota == details.Quota;

            if (result)
            {
                return true;
            }
            // A mismatch clears the data blocks of every configured sector, not just the customer
            // record.
            Clear();
            return false;
        }

        /// <summary>
        /// 充值
        /// </summary>
        /// <param name="money"></param>
        /// <returns></returns>
        public bool Deposit(decimal money)
        {
            // Only zero is rejected; a negative amount debits. For example, cash 100 with money
            // -30 gives 70, while money -150 gives -50 and throws below.
            if (money == new decimal(0))
            {
                throw new ArgumentOutOfRangeException("充值金额等于0");
            }
            if (_customerInfo == null)
            {
                _customerInfo = GetCustomerInfo();
            }
            var balance = _customerInfo.CashBalance + money;
            if (balance < 0 || balance > 160000)
            {
                throw new ArgumentOutOfRangeException("账户范围[0-160000]");
            }
            var tempCustomerInfo = _customerInfo.Clone();
            tempCustomerInfo.CashBalance = balance;
            var contents = CardContract.Parse(tempCustomerInfo);
            //写入
            _reader.Load(_sector[0], _customPassword);
            // Only block 1, the wallet block, is written, and only when Parse produced a full
            // 16-byte block.
            if (contents[1].Count == 16)
            {
                var blockAddr = _sector[0] * 4 + 1;
                _reader.Write(blockAddr, contents[1]);
            }
            else
            {
                return false;
            }
            var wallet = GetWallet();
            // If the card still shows the old cash, nothing changed and no rollback is needed. If
            // it shows a third value, Rollback rewrites the cached record, which is still the
            // pre-deposit one.
            if (balance != wallet.Item1)//钱包不相等
            {
                //控制文件写入与钱包的一致性
                if (wallet.Item1 != _customerInfo.CashBalance)
                {
                    Rollback();
                }
                return false;
            }
            _customerInfo = tempCustomerInfo;
            return true;
        }

        /// <summary>
        /// 补贴
        /// </summary>
        /// <param name="money">补贴金额</param>
        /// <param name="isReset">是否覆盖</param>
        /// <returns></returns>
        public bool Deposit(decimal money, bool isReset)
        {
            // Unlike the cash overload, the amount must be positive, so a subsidy can never be
            // debited this way.
            if (money <= new decimal(0))
            {
                throw new ArgumentOutOfRangeException("充值金额等于0");
            }
            if (_customerInfo == null)
            {
                _customerInfo = GetCustomerInfo();
            }
            // With isReset the subsidy becomes exactly money; otherwise it is added. For example,
            // subsidy 50 plus 20 gives 70, and a reset with 20 gives 20.
            var balance = isReset ? money : _customerInfo.SubsidyBalance + money;
            if (balance < 0 || balance > 160000)
            {
                throw new ArgumentOutOfRangeException("账户范围[0-160000]");
            }
            var tempCustomerInfo = _customerInfo.Clone();
            tempCustomerInfo.SubsidyBalance = balance;
            tempCustomerInfo.LastSubsidyDate = DateTime.Now;
            var contents = CardContract.Parse(tempCustomerInfo);
            //写入
            _reader.Load(_sector[0], _customPassword);
            //写入补贴 和 补贴日期

            for (var i = 1; i < 3; i++)
            {
                // Blocks 1 and 2 are written in order, covering the wallet and the block that
                // carries the subsidy date.
                if (contents[i].Count == 16)
                {
                    var blockAddr = _sector[0] * 4 + i;
                    _reader.Write(blockAddr, contents[i]);
                }
                else
                {
                    return false;
                }
            }

            var wallet = GetWallet();
            // Only the subsidy half of the wallet is checked; the same old-value test as for cash
            // decides whether Rollback runs.
            if (balance != wallet.Item2)//钱包不相等
            {
                //控制文件写入与钱包的一致性
                if (wallet.Item2 != _customerInfo.SubsidyBalance)
                {
                    Rollback();
                }
                return false;
            }
            _customerInfo = tempCustomerInfo;
            return true;
        }

        /// <summary>
        /// Sets the cash balance to an absolute value instead of adding to it, so zero is allowed.
        /// It uses the same 0 to 160000 range and the same read-back check as Deposit.
        /// </summary>
        public bool Recharge(decimal balance)
        {
            if (_customerInfo == null)
            {
                _customerInfo = GetCustomerInfo();
            }
            if (balance < 0 || balance > 160000)
            {
                throw new ArgumentOutOfRangeException("账户范围[0-160000]");
            }
            var tempCustomerInfo = _customerInfo.Clone();
            tempCustomerInfo.CashBalance = balance;
            var contents = CardContract.Parse(tempCustomerInfo);
            //写入
            _reader.Load(_sector[0], _customPassword);
            if (contents[1].Count == 16)
            {
                var blockAddr = _sector[0] * 4 + 1;
                _reader.Write(blockAddr, contents[1]);
            }
            else
            {
                return false;
            }
            var wallet = GetWallet();
            if (balance != wallet.Item1)//钱包不相等
            {
                //控制文件写入与钱包的一致性
                if (wallet.Item1 != _customerInfo.CashBalance)
                {
                    Rollback();
                }
                return false;
            }
            _customerInfo = tempCustomerInfo;
            return true;
        }
        /// <summary>
        /// Restores the card to the cached record. Because successful writes update the cache only
        /// after verification, it holds the last confirmed state.
        /// </summary>
        public void Rollback()
        {
            if (_customerInfo == null)
            {
                _customerInfo = GetCustomerInfo();
            }
            // An id of 0 is treated as no registered customer, so the data blocks are wiped
            // instead of rewritten.
            if (_customerInfo.Id == 0)
            {
                Clear();
                return;
            }
            // Register verifies its own write and clears the sectors if the card still does not
            // match.
            Register(_customerInfo);
        }
        #endregion
    }
}
