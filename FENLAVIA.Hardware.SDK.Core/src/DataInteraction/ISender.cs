using FENLAVIA.Hardware.SDK.Core.Models;
namespace FENLAVIA.Hardware.SDK.Core.DataInteraction
{
    public interface ISender
    {
        /// <summary>
        /// 判断是否连接
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// 建立连接
        /// </summary>
        bool Connect();

        /// <summary>
        /// 断开连接
        /// </summary>
        bool Disconnect();

        IResponseMessage Send(IRequestMessage request);
        /// <summary>
        /// 指定长度的发送指令
        /// </summary>
        /// <param name="request">消息</param>
        /// <param name="length">指定长度</param>
        IResponseMessage Send(IRequestMessage request, int length);

        void SendWithoutReceive(IRequestMessage request);
        /// <summary>
        /// 清理未解析的数据
        /// </summary>
        bool ResetReceiveQueue();
    }
}
