/*
 * Defines how callers talk to a device: Execute hands an IMessage to the device and yields a
 * CommandResult with its success flag and returned bytes, and DataReceived passes raw incoming
 * bytes as DataEventArgs.
 */
using System;
using System.Collections.Generic;

namespace RenroDex.API
{
    /// <summary>
    /// 与设备的通讯
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        /// 收到数据
        /// </summary>
        event EventHandler<DataEventArgs> DataReceived;

        /// <summary>
        /// 发送命令并等待设备的回复
        /// </summary>
        CommandResult Execute(IMessage command);
    }

    /// <summary>
    /// 收到的数据
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(byte[] data, int length)
        {
            Data = data;
            Length = length;
        }

        /// <summary>
        /// Length is carried apart from Data, and the constructor checks neither against the other.
        /// </summary>
        public byte[] Data { get; private set; }

        public int Length { get; private set; }
    }

    /// <summary>
    /// 命令执行结果
    /// </summary>
    public class CommandResult
    {
        public CommandResult(bool isSuccess, List<byte> returnParameters)
        {
            IsSuccess = isSuccess;
            // Any list is accepted here, null included, without being checked against isSuccess.
            ReturnParameters = returnParameters;
        }

        /// <summary>
        /// 设备是否执行成功
        /// </summary>
        public bool IsSuccess { get; private set; }

        /// <summary>
        /// 设备返回的数据
        /// </summary>
        public List<byte> ReturnParameters { get; private set; }
    }
}
