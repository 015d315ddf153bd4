/*
 * Drives a device whose records arrive asynchronously. The record request is sent once, and the
 * reply bytes come in through the DataReceived event into a shared, lock-guarded buffer.
 * DetailsReceived drains that buffer 16 bytes at a time, reads the expected record count from the
 * reply header, and sets IsComplete once enough details are collected. Collect runs this drain on
 * the calling thread; AsynCollect runs it on a task. The other methods build byte payloads for
 * record deletion and for goods, ticket head, Wi-Fi, key, password and sector settings, and send
 * them with Execute.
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
    /// 实时采集设备
    /// </summary>
    public class RealTimeMachine : MachineBase
    {
        /// <summary>
        /// This buffer holds bytes received from Communication. The event handler appends to it and
        /// DetailsReceived consumes it, and every access locks on the list itself.
        /// </summary>
        readonly List<byte> _response;

        public RealTimeMachine(int address, ICommunication communication, IContract<byte> contract, string unitCode)
            : base(address,communication,contract, unitCode)
        {
            _response = new List<byte>();
            // The handler stays subscribed, so bytes that arrive outside a collection also land in
            // the buffer; Collect and AsynCollect clear it first.
            Communication.DataReceived += Communication_DataReceived;
        }

        /// <summary>
        /// Without a unit code, the base gets "FFFF".
        /// </summary>
        public RealTimeMachine(int address, ICommunication communication, IContract<byte> contract)
            : this(address, communication, contract, "FFFF")
        {
        }

        #region 处理收到的字节数据

        private void Communication_DataReceived(object sender, DataEventArgs e)
        {
            Monitor.Enter(_response);
            // Only the first e.Length bytes of e.Data are copied.
            _response.AddRange(e.Data.Take(e.Length));
            Monitor.Exit(_response);
        }
        #endregion

        /// <summary>
        /// 获取记录
        /// </summary>
        private bool GetRecord()
        {
            // Command 0x04 goes straight through Communication, not Execute. The result only says
            // whether the send worked; the records come back through DataReceived.
            var command = Contract.BuildCommand(this, CommandExecuteType.RW, 0x04);
            var result = Communication.Execute(command);
            return result.IsSuccess;
        }

        #region 交易数据收集
        public override void Collect()
        {
            Monitor.Enter(_response);
            // Stale bytes are dropped before the request goes out, so parsing starts at this
            // reply.
            _response.Clear();
            Monitor.Exit(_response);
            base.Details.Clear();
            base.IsComplete = false;
            if (GetRecord())
            {
                // This blocks until DetailsReceived sets IsComplete; if the send fails, nothing is
                // parsed and IsComplete stays false.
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
                // Parsing runs on a task, so this returns before any detail is collected.
                Task.Factory.StartNew(DetailsReceived);
            }
        }
        #endregion

        public override bool Delete(int count)
        {
            // Command 0x05 carries the count as two bytes.
            var result = Execute(0x05, count.ToBytes(2));
            return result.IsSuccess;
        }

        /// <summary>
        /// 批量设置商品信息 一次最多设置50件商品
        /// </summary>
        public bool SetGoodsInfo(List<Tuple<int,string,decimal>> goods)
        {
            var oBytes = new List<byte>();
            if (goods.Count > 50)
            {
                // At most 50 goods are allowed per call; 51 throws before anything is sent.
                throw new ArgumentOutOfRangeException("goods");
            }

            foreach (var item in goods)
            {
                oBytes.AddRange(BuildGoodsArray(item));
            }

            // All entries go in one 0x0E command, and each one starts with its own 0x01 from
            // BuildGoodsArray.
            var result = Execute(0x0E, oBytes);
            return result.IsSuccess;
        }
        /// <summary>
        /// 构建商品设置字节数组
        /// </summary>
        private List<byte> BuildGoodsArray(Tuple<int, string, decimal> good)
        {
            // The entry is 0x01, a two-byte id, 12 name bytes, the price from ToBytes(2, 2) and a
            // trailing 0.
            var list = new List<byte> { 0x01 };
            list.AddRange(good.Item1.ToBytes(2));
            // Encoding.Default counts bytes in the current code page, so the 12-byte limit fits
            // fewer characters when they encode to two bytes each.
            var goodsName = Encoding.Default.GetBytes(good.Item2);
            if (goodsName.Length > 12)
            {
                throw new ArgumentOutOfRangeException("goods");
            }
            if (goodsName.Length < 12)
            {
                goodsName = goodsName.PadRight(12).ToArray();
            }
            list.AddRange(goodsName);
            list.AddRange(good.Item3.ToBytes(2, 2));
            list.Add(0);
            return list;
        }

        private List<byte> BuildGoodsArray(int goodsId)
        {
            var list = new List<byte> { 0x01 };
            list.AddRange(goodsId.ToBytes(2));
            // A deletion entry is the id followed by 15 bytes of 255, the same shape
            // DeleteGoodsInfo sends.
            list.AddRange(new byte[]{255,255,255,255,255,255,255,255,255,255,255,255,255,255,255});
            return list;
        }

        /// <summary>
        /// 设置单个商品信息
        /// </summary>
        public override bool SetGoodsInfo(int goodsId, string goodsName, decimal price)
        {
            var oBytes = new List<byte> { 0x01 };
            // Ids above 65000 and prices above 650 are rejected before anything is sent.
            if (goodsId > 65000)
            {
                throw new ArgumentOutOfRangeException("goodsId");
            }

            if (price > 650)
            {
                throw new ArgumentOutOfRangeException("price");
            }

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

            var result = Execute(0x0E, oBytes);
            return result.IsSuccess;
        }

        public override bool SetGoodsRange(int start, int end)
        {
            // Subcommand 0x02 carries a start id and an end id, two bytes each; start must be at
            // least 1.
            var oBytes = new List<byte> { 0x02 };
            if (start <= 0)
            {
                throw new ArgumentOutOfRangeException("start");
            }
            oBytes.AddRange(start.ToBytes(2));
            oBytes.AddRange(end.ToBytes(2));
            var result = Execute(0x0E, oBytes);
            return result.IsSuccess;
        }

        public override bool DeleteGoodsInfo(int goodsId)
        {
            // Deleting reuses the 0x0E set command: subcommand 0x01, the id, then 15 bytes of 255
            // in place of the entry data.
            var oBytes = new List<byte> { 0x01 };
            if (goodsId > 65000)
            {
                throw new ArgumentOutOfRangeException("goodsId");
            }

            oBytes.AddRange(goodsId.ToBytes(2));
            oBytes.AddRange(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 });
            var result = Execute(0x0E, oBytes);
            return result.IsSuccess;
        }

        /// <summary>
        /// 批量删除商品信息，一次性最大50
        /// </summary>
        public bool DeleteGoodsInfo(List<int> goodsIdList)
        {
            var oBytes = new List<byte>();
            if (goodsIdList.Count > 50)
            {
                throw new ArgumentOutOfRangeException("goodsIdList");
            }

            foreach (var item in goodsIdList)
            {
                // Each id becomes a deletion entry, and all entries go out in one 0x0E command.
                oBytes.AddRange(BuildGoodsArray(item));
            }

            var result = Execute(0x0E, oBytes);
            return result.IsSuccess;
        }

        /// <summary>
        /// 小票打印抬头
        /// </summary>
        public override bool SetTicketHead(string headName)
        {
            // Subcommand 0x03 carries at most 17 encoded bytes; shorter heads go through
            // PadRight(17).
            var oBytes = new List<byte> { 0x03 };
            var ticketHead = Encoding.Default.GetBytes(headName);
            if (ticketHead.Length > 17)
            {
                throw new ArgumentOutOfRangeException("headName");
            }

            if (ticketHead.Length<17)
            {
                ticketHead = ticketHead.PadRight(17).ToArray();
            }

            oBytes.AddRange(ticketHead);
            var result = Execute(0x0E, oBytes);
            return result.IsSuccess;
        }

        #region Wifi枪
        /// <summary>
        /// 设置WiFi名称
        /// </summary>
        private bool SetWifiName(string name)
        {
            var oBytes = new List<byte> { 0x01 };
            // The check runs after PadRight(16), so it rejects only names whose bytes exceed 16.
            var nameBytes = Encoding.Default.GetBytes(name).PadRight(16);
            if (nameBytes.Count()>16)
            {
                throw new ArgumentOutOfRangeException("name");
            }
            oBytes.AddRange(nameBytes);
            // The name (0x01) and the password (0x02) are separate subcommands of command 0x0F.
            var result = Execute(0x0F, oBytes);
            return result.IsSuccess;
        }

        /// <summary>
        /// 设置wifi密码
        /// </summary>
        private bool SetWifiPassword(string password)
        {
            var oBytes = new List<byte> { 0x02 };
            var passwordBytes = Encoding.Default.GetBytes(password).PadRight(16);
            if (passwordBytes.Count() > 16)
            {
                throw new ArgumentOutOfRangeException("password");
            }
            oBytes.AddRange(passwordBytes);
            var result = Execute(0x0F, oBytes);
            return result.IsSuccess;
        }

        /// <summary>
        /// 设置WIFI名称和密码
        /// </summary>
        public bool SetWifi(string name,string password)
        {
            // The password is sent only if setting the name succeeded, so the first failure is
            // what gets returned.
            var result = SetWifiName(name);
            if (result)
            {
                result = SetWifiPassword(password);
            }
            return result;
        }

        /// <summary>
        /// 开关按键
        /// </summary>
        /// <param name="enabled">bool  1:开启 0:关闭</param>
        public bool KeySwitch(bool enabled)
        {
            // Subcommand 0x0F of command 0x07 carries 1 to enable or 0 to disable, from
            // Convert.ToByte(bool).
            var result = Execute(0x07, new List<byte> { 0x0F, Convert.ToByte(enabled) });
            return result.IsSuccess;
        }

        /// <summary>
        /// 设置密码
        /// </summary>
        public bool SetControlPassword(string menuPwd, string onlinePwd)
        {
            if (menuPwd.Length != 4 || onlinePwd.Length != 4)
            {
                throw new ArgumentOutOfRangeException("password");
            }
            var oBytes = new List<byte>();
            oBytes.Add(0x12);
            // Each character is parsed as a number, so "1234" becomes bytes 1, 2, 3, 4; a
            // non-digit character makes Convert.ToByte throw FormatException.
            oBytes.AddRange(menuPwd.Select(pwd => Convert.ToByte(pwd.ToString())));
            oBytes.AddRange(onlinePwd.Select(pwd => Convert.ToByte(pwd.ToString())));

            var result = Execute(0x07, oBytes);
            return result.IsSuccess;

        }
        /// <summary>
        /// 扇区设置
        /// </summary>
        public bool SetSector(int sector)
        {
            if (sector <1 || sector>15)
            {
                throw new ArgumentOutOfRangeException("sector");
            }
            var oBytes = new List<byte>();
            oBytes.Add(0x17);
            // The sector, from 1 to 15, is sent as one byte after subcommand 0x17 of command 0x07.
            oBytes.Add(Convert.ToByte(sector));
            var result = Execute(0x07, oBytes);
            return result.IsSuccess;
        }
        #endregion
        /// <summary>
        /// 获取交易明细
        /// </summary>
        private void DetailsReceived()
        {
            var  spinWait = new SpinWait();
            // The loop runs until IsComplete is set. While fewer than 16 bytes are buffered,
            // nothing is consumed and the loop spins and checks again.
            while (!IsComplete)
            {
                Monitor.Enter(_response);
                try
                {
                    if (_response.Count>= 16)
                    {
                        var headBytes = _response.GetRange(0,3);
                        // A block that starts with ResponseTerminatorSymbol is a reply header, not
                        // a record.
                        if (headBytes.SequenceEqual(Contract.ResponseTerminatorSymbol))
                        {
                            //对获取记录的回复
                            if (_response[3] == 0x04)
                            {
                                // Bytes 9 and 10 of the 0x04 reply hold the number of records to
                                // expect. A count of zero clears the buffer and ends collection at
                                // once.
                                DetailsCount = _response.GetRange(9, 2).ToInt32();
                                if (DetailsCount==0)
                                {
                                    _response.Clear();
                                    IsComplete = true;
                                    continue;
                                }
                            }

                            // Over USB HID the header takes a whole report, so ReportLength bytes
                            // are dropped; otherwise the header is 8 bytes.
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
                            // A head of all 0 or all 255 gives an empty TradeDetails, and each
                            // record consumes exactly 16 bytes.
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

                        // Once Details reaches DetailsCount, the buffer is cleared and the loop
                        // ends; with a count of 3, it stops after the third record.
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
                // SpinWait backs off between polls outside the lock, so the event handler can
                // append in between.
                spinWait.SpinOnce();
            }
        }
    }
}
