using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;
using System;
using System.Collections.Generic;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Contract
{
    /// <summary>
    /// 卡片密码类型
    /// </summary>
    public enum CardPasswordType
        : byte
    {
        TypeA = 0x00,
        TypeB = 0x04
    }

    /// <summary>
    /// 卡片读写器协议接口
    /// </summary>
    public interface ICardReaderContract : IDisposable
    {
        /// <summary>
        /// 蜂鸣
        /// </summary>
        void Beep();

        /// <summary>
        /// 连接建立后要求卡片读写器回应
        /// </summary>
        /// <param name="hardwareType">返回信息：硬件类型</param>
        /// <param name="softwareVersion">返回信息：软件版本</param>
        /// <param name="chipSerialNo">返回信息：IC序列号</param>
        void Call(out IEnumerable<byte> hardwareType, out IEnumerable<byte> softwareVersion, out IEnumerable<byte> chipSerialNo);

        /// <summary>
        /// 加载密码
        /// </summary>
        /// <param name="cardPasswordType"></param>
        /// <param name="sector"></param>
        /// <param name="password"></param>
        bool LoadPassword(CardPasswordType cardPasswordType, byte sector, IEnumerable<byte> password);

        /// <summary>
        /// 读卡
        /// </summary>
        /// <param name="cardPasswordType"></param>
        /// <param name="block"></param>
        /// <param name="data"></param>
        bool Read(CardPasswordType cardPasswordType, byte block, out IEnumerable<byte> data);

        /// <summary>
        /// 写卡
        /// </summary>
        /// <param name="cardPasswordType"></param>
        /// <param name="block"></param>
        /// <param name="data"></param>
        bool Write(CardPasswordType cardPasswordType, byte block, IEnumerable<byte> data);

        /// <summary>
        /// 读取序列号
        /// </summary>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        bool ReadSerialNo(out IEnumerable<byte> serialNo);
    }
}
