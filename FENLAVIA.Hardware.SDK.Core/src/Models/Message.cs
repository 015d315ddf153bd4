using System.Collections.Generic;

namespace FENLAVIA.Hardware.SDK.Core.Models
{
    /// <summary>
    /// 消息类
    /// </summary>
    public abstract class Message<T> where T : struct
    {
        /// <summary>
        /// 数据头
        /// </summary>
        protected List<byte> _dataHead;

        /// <summary>
        /// 指令码
        /// </summary>
        protected T _commandCode;

        /// <summary>
        /// 数据体
        /// </summary>
        protected List<byte> _dataBody;

        /// <summary>
        /// 数据
        /// </summary>
        protected List<byte> _data;

        /// <summary>
        /// 完整消息数据
        /// </summary>
        protected List<byte> _messageData;

        /// <summary>
        /// 校验值
        /// </summary>
        protected byte _checkSumer;

        /// <summary>
        /// 解析数据
        /// </summary>
        protected abstract List<byte> Parse();

        /// <summary>
        /// 数据头
        /// </summary>
        public virtual List<byte> DataHead
        {
            get { return _dataHead; }
            set { _dataHead = value; }
        }

        /// <summary>
        /// 指令码
        /// </summary>
        public virtual T CommandCode
        {
            get { return _commandCode; }
            set { _commandCode = value; }
        }
        /// <summary>
        /// 数据体
        /// </summary>
        public virtual List<byte> DataBody
        {
            get { return _dataBody; }
            set { _dataBody = value; }
        }

        protected int BodyLength { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public virtual List<byte> Data
        {
            get { return _data; }
            set { _data = value; }
        }
        /// <summary>
        /// 数据尾
        /// </summary>
        public virtual List<byte> DataFoot
        {
            get { return _dataFoot; }
            set { _dataFoot = value; }
        }

        /// <summary>
        /// 数据尾
        /// </summary>
        protected List<byte> _dataFoot = new List<byte>();

        /// <summary>
        /// 构造
        /// </summary>
        protected Message()
        {
        }
    }
}
