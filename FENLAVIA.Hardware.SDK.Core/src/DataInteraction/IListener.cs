/*
 * Contract for a receiver of responses of type T: start and stop listening, take one message or
 * one of a given length, and drop leftover data.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Core.Models;
using System.Collections.Concurrent;

namespace FENLAVIA.Hardware.SDK.Core.DataInteraction
{
    public interface IListener<T> where T : IResponseMessage
    {
        void CreateListener();
        void DisposeListener();
        /// <summary>
        /// 接收
        /// </summary>
        IResponseMessage Receive();

        /// <summary>
        /// 接收指定长度的報文
        /// </summary>
        IResponseMessage Receive(int length);
        /// <summary>
        /// 清理队列中遗留的数据
        /// </summary>
        bool ResetQueue();
    }
}
