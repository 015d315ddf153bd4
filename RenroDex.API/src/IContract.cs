using System.Collections.Generic;

namespace RenroDex.API
{
    /// <summary>
    /// 设备协议
    /// </summary>
    /// <typeparam name="T">命令码的类型</typeparam>
    public interface IContract<T>
    {
        /// <summary>
        /// 回复数据开头的标志
        /// </summary>
        IEnumerable<byte> ResponseTerminatorSymbol { get; }

        /// <summary>
        /// 组成发给设备的命令
        /// </summary>
        IMessage BuildCommand(MachineBase machine, CommandExecuteType type, T command, IEnumerable<byte> parameters = null);
    }

    /// <summary>
    /// 命令执行方式
    /// </summary>
    public enum CommandExecuteType : byte
    {
        /// <summary>
        /// 读写
        /// </summary>
        RW = 0x03
    }
}
