/*
 * Collects trade records from a goods machine and sends it goods, range and ticket-header
 * settings. Collect and AsynCollect empty the shared _response buffer and Details, send the
 * get-record command 0x04, and on success run DetailsReceived. DetailsReceived spins over
 * _response until IsComplete is set. _response is filled by Communication_DataReceived on whatever
 * thread raises the DataReceived event, so both sides take its monitor before touching it. The
 * setting methods encode fixed-size parameter blocks and send them through a GoodsMachineContract,
 * whose frames start with 0x7D instead of 0x7E.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using RenroDex.API.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenroDex.API.Device
{
    /// <summary>
    /// 商品机
    /// </summary>
    public class MachineX : MachineBase
    {
        readonly List<byte> _response;

        public MachineX(int address, ICommunication communication, IContract<byte> contract)
            : base(address, communication, contract, "")
        {
            // Subscribing in the constructor means every chunk the communication raises is
            // appended to _response, including reply heads.
            Communication.DataReceived += Communication_DataReceived;
            _response = new List<byte>();
        }

        private void Communication_DataReceived(object sender, DataEventArgs e)
        {
            Monitor.Enter(_response);
            // Only e.Length bytes are taken, so any unused tail of the event's buffer is left out.
            _response.AddRange(e.Data.Take(e.Length));
            Monitor.Exit(_response);
        }

        /// <summary>
        /// 获取记录
        /// </summary>
        private bool GetRecord()
        {
            // Only the reply's success flag is used here; the records themselves are parsed from
            // _response.
            var command = Contract.BuildCommand(this, CommandExecuteType.RW, 0x04);
            var result = Communication.Execute(command);
            return result.IsSuccess;
        }

        #region 交易数据收集
        public override void Collect()
        {
            // The buffer is cleared before the command goes out so bytes from an earlier exchange
            // are not parsed as records. IsComplete is reset so DetailsReceived does not exit at
            // once.
            Monitor.Enter(_response);
            _response.Clear();
            Monitor.Exit(_response);
            base.Details.Clear();
            base.IsComplete = false;
            if (GetRecord())
            {
                // Parsing runs on the caller's thread and returns only once IsComplete is set.
                DetailsReceived();
            }
        }

        public override void AsynCollect()
        {
            Monitor.Enter(_response);
            _response.Clear();
            Monitor.Exit(_response);
            base.Details.Clear();
            base.IsComplete = false;
            if (GetRecord())
            {
                // Parsing moves to a task, so this returns right after the command; records arrive
                // through OnTradeDetailsReceived and Details.
                Task.Factory.StartNew(DetailsReceived);
            }
        }

        #endregion

        /// <summary>
        /// 删除记录
        /// </summary>
        public override bool Delete(int count)
        {
            // Command 0x05 with a 2-byte count deletes that many records.
            var result = Execute(0x05, count.ToBytes(2));
            return result.IsSuccess;
        }

        public override bool SetGoodsInfo(int goodsId, string goodsName, decimal price)
        {
            var oBytes = new List<byte>();
            // goodsId travels in 2 bytes, so values above 65000 are rejected.
            if (goodsId > 65000)
            {
                throw new ArgumentOutOfRangeException("goodsId");
            }
            // At two decimal places 650.00 becomes 65000, which still fits the 2-byte price field.
            if (price > 650)
            {
                throw new ArgumentOutOfRangeException("price");
            }

            // Names are measured in Encoding.Default bytes and padded to exactly 12, keeping the
            // record at 18 bytes: id 2, name 12, price 2 and two zero reserved bytes.
            var goodNameBytes = Encoding.Default.GetBytes(goodsName);
            if (goodNameBytes.Length > 12)
            {
                throw new ArgumentOutOfRangeException("goodsName");
            }

            if (goodNameBytes.Length < 12)
            {
                goodNameBytes = goodNameBytes.PadRight(12).ToArray();
            }
            oBytes.AddRange(goodsId.ToBytes(2));
            oBytes.AddRange(goodNameBytes);
            oBytes.AddRange(price.ToBytes(2,2));
            oBytes.Add(0);
            oBytes.Add(0);

            var result = Execute(new GoodsMachineContract(), 0x01, oBytes);
            return result.IsSuccess;
        }

        public override bool SetGoodsRange(int start, int end)
        {
            var oBytes = new List<byte>();
            if (start <= 0)
            {
                // Only start is checked; end is sent as given in 2 bytes.
                throw new ArgumentOutOfRangeException("start");
            }
            oBytes.AddRange(start.ToBytes(2));
            oBytes.AddRange(end.ToBytes(2));
            var result = Execute(new GoodsMachineContract(), 0x02, oBytes);
            return result.IsSuccess;
        }

        public override bool DeleteGoodsInfo(int goodsId)
        {
            var oBytes = new List<byte>();
            if (goodsId > 65000)
            {
                throw new ArgumentOutOfRangeException("goodsId");
            }

            oBytes.AddRange(goodsId.ToBytes(2));
            // The sixteen 0xFF bytes fill the name, price and reserved fields, and the protocol
            // removes goods whose name and price are all FF; it uses the same code 0x01 as
            // SetGoodsInfo.
            oBytes.AddRange(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 });
            var result = Execute(new GoodsMachineContract(), 0x01, oBytes);
            return result.IsSuccess;
        }

        public override bool SetTicketHead(string headName)
        {
            var oBytes = new List<byte>();
            var ticketHead = Encoding.Default.GetBytes(headName);
            // The ticket header is a fixed 18-byte field, so longer text is rejected and shorter
            // text is padded.
            if (ticketHead.Length>18)
            {
                throw new ArgumentOutOfRangeException("headName");
            }

            if (ticketHead.Length < 18)
            {
                ticketHead = ticketHead.PadRight(18).ToArray();
            }

            oBytes.AddRange(ticketHead);
            var result = Execute(new GoodsMachineContract(), 0x04, oBytes);
            return result.IsSuccess;
        }

        #region 私有方法
        /// <summary>
        /// 交易明细数据
        /// </summary>
        private void DetailsReceived()
        {
            var spinWait = new SpinWait();
            // The loop ends only when IsComplete becomes true. Each pass holds the monitor,
            // consumes at most one head or record, then spins briefly so the receiving thread can
            // append more.
            while (!IsComplete)
            {
                Monitor.Enter(_response);
                try
                {
                    // Nothing is done until 16 bytes are buffered, the size of one record and
                    // enough to read a reply head's count.
                    if (_response.Count >= 16)
                    {
                        var headBytes = _response.GetRange(0, 3);
                        // A buffer starting with the reply marker is a reply head; anything else
                        // is taken as a 16-byte record.
                        if (headBytes.SequenceEqual(Contract.ResponseTerminatorSymbol))
                        {
                            //对获取记录的回复
                            if (_response[3] == 0x04)
                            {
                                // Bytes 5–6 of the head give how many records follow; zero means
                                // there is nothing to collect, so the loop finishes.
                                DetailsCount = _response.GetRange(5, 2).ToInt32();
                                if (DetailsCount == 0)
                                {
                                    _response.Clear();
                                    IsComplete = true;
                                    continue;
                                }
                            }

                            // Over USB HID the head fills a whole 64-byte report, so the entire
                            // report is dropped; other transports drop 8 bytes.
                            if (base.Communication is UsbHidCommunication)
                            {
                                _response.RemoveRange(0, UsbHidCommunication.ReportLength);
                            }
                            else
                            {
                                _response.RemoveRange(0, 8);
                            }
                        }
                        else
                        {
                            ITradeDetails details;
                            // Records whose first three bytes are all 0x00 or all 0xFF get a blank
                            // TradeDetails but still count toward DetailsCount.
                            if (headBytes.All(t => t == 0) || headBytes.All(t => t == 255))
                            {
                                details = new TradeDetails();
                            }
                            else
                            {
                                details = RenroDex.API.Command.Transformation.Parse(_response.GetRange(0, 16));
                            }
                            Details.Add(details);
                            OnTradeDetailsReceived(Address, details.Pattern, details);
                            _response.RemoveRange(0,16);
                        }

                        // Example: 6 records over USB HID arrive as two 64-byte reports of four
                        // slots each; after the sixth record Details.Count reaches 6, so the
                        // buffer is cleared and the last two slots are dropped.
                        if (Details.Count >= DetailsCount)
                        {
                            IsComplete = true;
                            _response.Clear();
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_response);
                }
                spinWait.SpinOnce();
            }
        }
        #endregion
    }
}
