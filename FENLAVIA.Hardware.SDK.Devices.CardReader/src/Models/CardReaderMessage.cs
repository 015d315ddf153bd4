using FENLAVIA.Hardware.SDK.Core.Models;
using System;
using System.Collections.Generic;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Models
{
    /// <summary>
    /// 卡片读写器消息
    /// </summary>
    public abstract class CardReaderMessage : Message<CardReaderMessage.Command>
    {
        /// <summary>
        /// 卡片读写器命令
        /// </summary>
        public enum Command : byte
        {
            /// <summary>
            /// 呼叫
            /// </summary>
            Call = 0x01,

            /// <summary>
            /// 蜂鸣
            /// </summary>
            Beep = 0x02,

            /// <summary>
            /// 加载密码
            /// </summary>
            LoadPassword = 0x03,

            /// <summary>
            ///  读卡
            /// </summary>
            Read = 0x04,

            /// <summary>
            /// 写卡
            /// </summary>
            Write = 0x05,

            /// <summary>
            /// 读序列号
            /// </summary>
            ReadSerialNo = 0x06
        }

        /// <summary>
        /// 将消息转换为字节集合
        /// </summary>
        /// <returns></returns>
        protected abstract override List<Byte> Parse();
    }
}
