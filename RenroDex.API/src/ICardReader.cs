using System;
using System.Collections.Generic;

namespace RenroDex.API
{
    /// <summary>
    /// 卡片读写器
    /// </summary>
    public interface ICardReader
    {
        /// <summary>
        /// 读取卡片序列号
        /// </summary>
        Tuple<bool, List<byte>> GetSerialNumber();

        /// <summary>
        /// 加载扇区密码(十六进制)
        /// </summary>
        void Load(int sector, string password);

        /// <summary>
        /// 读块
        /// </summary>
        Tuple<bool, List<byte>> Read(int block);

        /// <summary>
        /// 写块
        /// </summary>
        bool Write(int block, List<byte> data);
    }
}
