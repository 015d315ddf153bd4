/*
 * Pulls stored trade records from the device in batches through the base class's Execute, turns
 * each 16-byte record into trade details and raises OnTradeDetailsReceived for each one. Collect
 * turns speech off and reads the record count. It then repeats request, parse and Delete once per
 * batch, and turns speech back on when the loop ends or a request fails. A failed request stops
 * before that batch is deleted. IsComplete becomes true only when every batch went through. The
 * goods, ticket head and Delete(int) overrides throw NotSupportedException.
 */
using FENLAVIA.Hardware.SDK.Core;
using RenroDex.API.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenroDex.API.Device
{
    /// <summary>
    /// 设备
    /// </summary>
    public class Machine : MachineBase
    {
        public Machine(int address, ICommunication communication, IContract<byte> contract)
            : base(address, communication, contract, "")
        {
        }

        #region 交易数据收集
        private bool TryGetRecord(out List<byte> list)
        {
            // The list starts empty, so callers get an empty list rather than null when the
            // request fails or throws.
            list = new List<byte>();
            try
            {
                var result = Execute(0x04, null);
                if (result.IsSuccess)
                {
                    list = result.ReturnParameters;
                }
                return result.IsSuccess;
            }
            catch(Exception ex)
            {
                // Exceptions from Execute are logged and reported as a false result instead of
                // propagating.
                LogManager.ErrorFormat("{0}", ex);
            }
            return false;
        }

        public override void Collect()
        {
            // Earlier details and IsComplete are reset first, so a caller polling IsComplete sees
            // true only for this run.
            base.Details.Clear();
            base.IsComplete = false;
            try
            {
                SpeechSwitch(false);
                int count;
                TryGetRecordCount(out count);
                DetailsCount = count;
                if (count > 0)
                {
                    // There is one request per 16 records plus one: a count of 20 gives 20/16+1 =
                    // 2 requests.
                    var cnt = count / 16 + 1;
                    for (int i = 0; i < cnt; i++)
                    {
                        List<byte> oBytes;
                        if (!TryGetRecord(out oBytes))
                        {
                            //未取到的记录不删除
                            SpeechSwitch(true);
                            return;
                        }
                        DetailsReceived(oBytes);
                        // Deleting follows parsing, so a batch is removed from the device only
                        // after it was received.
                        Delete();
                    }
                }
                SpeechSwitch(true);
                IsComplete = true;
            }
            catch (Exception ex)
            {
                LogManager.ErrorFormat("{0}", ex);
            }
        }

        public override void AsynCollect()
        {
            // This returns at once; completion is seen through IsComplete.
            Task.Factory.StartNew(Collect);
        }
        #endregion

        /// <summary>
        /// 删除记录
        /// </summary>
        public override bool Delete(int count)
        {
            throw new NotSupportedException();
        }

        public override bool SetGoodsInfo(int goodsId, string goodsName, decimal price)
        {
            throw new NotSupportedException();
        }

        public override bool SetGoodsRange(int start, int end)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteGoodsInfo(int goodsId)
        {
            throw new NotSupportedException();
        }

        public override bool SetTicketHead(string headName)
        {
            throw new NotSupportedException();
        }


        #region GXM
        private void DetailsReceived(List<byte> response)
        {
            if (response.Count >= 8)
            {
                var headBytes = response.GetRange(0, 3);
                if (headBytes.SequenceEqual(Contract.ResponseTerminatorSymbol))
                {
                    // A reply that starts with ResponseTerminatorSymbol carries an 8-byte header,
                    // which is dropped so only records remain.
                    response.RemoveRange(0, 8);
                }

                // Replies under 8 bytes are ignored. A remainder that is not a multiple of 16
                // throws, and Collect catches and logs it, leaving IsComplete false.
                if (response.Count%16==0)
                {
                    for (var i = 0; i < response.Count; i += 16)
                    {
                        var record = response.GetRange(i, 16);
                        var recordHead = record.GetRange(0, 3);
                        ITradeDetails details;
                        // A record whose first three bytes are all 0 or all 255 becomes an empty
                        // TradeDetails rather than being parsed.
                        if (recordHead.All(t => t == 0) || recordHead.All(t => t == 255))
                        {
                            details = new TradeDetails();
                        }
                        else
                        {
                            details = RenroDex.API.Command.Transformation.Parse(record);
                        }
                        Details.Add(details);
                        OnTradeDetailsReceived(Address, details.Pattern, details);
                    }
                    return;
                }
                throw new ArgumentOutOfRangeException("字节长度非16倍数");
            }
        }
        #endregion
    }
}
