/*
 * Base for consumption terminals: it keeps the device address, unit code, communication channel
 * and protocol contract, and sends its commands through Execute, where the contract builds an RW
 * message for this machine and the channel carries it. The record-count (0x03), batch-delete
 * (0x05) and speech-switch (0x07) commands are shared here, while collection, counted deletion and
 * the goods and ticket-head settings are left to each device subclass. Subclasses can fill
 * Details, set DetailsCount and IsComplete, and raise TradeDetailsReceived through
 * OnTradeDetailsReceived.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using System;
using System.Collections.Generic;

namespace RenroDex.API
{
    /// <summary>
    /// 消费终端的基类
    /// </summary>
    public abstract class MachineBase
    {
        protected MachineBase(int address, ICommunication communication, IContract<byte> contract, string unitCode)
        {
            Address = address;
            Communication = communication;
            Contract = contract;
            UnitCode = unitCode;
            // Details starts empty for every machine; nothing in this class clears it.
            Details = new List<ITradeDetails>();
        }

        /// <summary>
        /// 设备地址
        /// </summary>
        public int Address { get; private set; }

        /// <summary>
        /// 单位代码(十六进制)
        /// </summary>
        public string UnitCode { get; private set; }

        public ICommunication Communication { get; private set; }

        public IContract<byte> Contract { get; private set; }

        /// <summary>
        /// 收集到的交易明细
        /// </summary>
        public List<ITradeDetails> Details { get; private set; }

        /// <summary>
        /// 设备告知的记录条数
        /// </summary>
        public int DetailsCount { get; protected set; }

        /// <summary>
        /// 收集是否完成
        /// </summary>
        public bool IsComplete { get; protected set; }

        /// <summary>
        /// 收到一条交易明细(设备地址, 模式, 明细)
        /// </summary>
        public event Action<int, int, ITradeDetails> TradeDetailsReceived;

        protected void OnTradeDetailsReceived(int address, int pattern, ITradeDetails details)
        {
            // Copying the delegate to a local before the null check keeps a handler removed on
            // another thread between the check and the call from causing a NullReferenceException.
            var handler = TradeDetailsReceived;
            if (handler != null)
            {
                handler(address, pattern, details);
            }
        }

        #region 命令

        /// <summary>
        /// 以设备的协议执行命令
        /// </summary>
        protected CommandResult Execute(byte command, IEnumerable<byte> parameters)
        {
            return Execute(Contract, command, parameters);
        }

        /// <summary>
        /// 以指定的协议执行命令
        /// </summary>
        protected CommandResult Execute(IContract<byte> contract, byte command, IEnumerable<byte> parameters)
        {
            // RW is the only member of CommandExecuteType, so every command sent this way is built
            // as read-write, and the machine itself is handed to BuildCommand.
            return Communication.Execute(contract.BuildCommand(this, CommandExecuteType.RW, command, parameters));
        }

        /// <summary>
        /// 获取记录条数
        /// </summary>
        public bool TryGetRecordCount(out int count)
        {
            var result = Execute(0x03, null);
            // On failure ReturnParameters is not read and count is set to 0, so a caller sees 0
            // together with false.
            count = result.IsSuccess ? result.ReturnParameters.ToInt32() : 0;
            return result.IsSuccess;
        }

        /// <summary>
        /// 删除刚刚获取的一批记录
        /// </summary>
        public bool Delete()
        {
            return Execute(0x05, null).IsSuccess;
        }

        /// <summary>
        /// 语音开关
        /// </summary>
        public bool SpeechSwitch(bool enabled)
        {
            // Convert.ToByte(bool) gives 1 or 0, so SpeechSwitch(false) sends command 0x07 with
            // the parameters 0x10, 0x00.
            return Execute(0x07, new List<byte> { 0x10, Convert.ToByte(enabled) }).IsSuccess;
        }

        #endregion

        #region 各设备的操作

        public abstract void Collect();

        public abstract void AsynCollect();

        public abstract bool Delete(int count);

        public abstract bool SetGoodsInfo(int goodsId, string goodsName, decimal price);

        public abstract bool SetGoodsRange(int start, int end);

        public abstract bool DeleteGoodsInfo(int goodsId);

        public abstract bool SetTicketHead(string headName);

        #endregion
    }
}
