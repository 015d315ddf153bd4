/*
 * Base for sending request bytes over a connection and, for request-reply calls, reading the
 * answer through the IListener<T> it holds. Connect builds a fresh listener from
 * CreateListenerInstance and calls the subclass's TryConnect, then starts listening only if
 * Connected becomes true. Disconnect disposes the listener. Every send path takes the same lock
 * and passes its bytes to TrySend, which by default runs the BeforeSendDataEvent handlers and
 * which subclasses can override. Listener must already be set by Connect before Send, Disconnect
 * or ResetReceiveQueue run, since each one uses it directly.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FENLAVIA.Hardware.SDK.Core.DataInteraction
{
    /// <summary>
    /// 消息发送器
    /// </summary>
    /// <typeparam name="T">Listener接收的类型，必须是IResponseMessage的子类</typeparam>
    /// <typeparam name="TListener">Listener的类型</typeparam>
    public abstract class Sender<T, TListener> : ISender where T : IResponseMessage where TListener : IListener<T>
    {
        /// <summary>
        /// 监听器
        /// </summary>
        public IListener<T> Listener;

        /// <summary>
        /// 超时时间
        /// </summary>
        protected int senderTimeOut = 5000;
        /// <summary>
        /// Shared by all send paths, so that a request and the read of its reply do not mix with
        /// another thread's send.
        /// </summary>
        private object sendlocker = new object();
        /// <summary>
        /// Replaces the field's default of 5000.
        /// </summary>
        protected Sender(int senderTimeOut)
        {
            this.senderTimeOut = senderTimeOut;
        }
        /// <summary>
        /// 发送数据前的处理事件
        /// </summary>
        private Func<List<byte>, bool> sendDataHandle;
        public event Func<List<byte>, bool> BeforeSendDataEvent
        {
            add { sendDataHandle += value; }
            remove { sendDataHandle -= value; }
        }
        /// <summary>
        /// Returns true when no handler is attached; otherwise every handler in the multicast
        /// delegate gets the same list, and the last one's result is returned.
        /// </summary>
        protected virtual bool TrySend(List<byte> data)
        {
            return sendDataHandle == null || sendDataHandle(data);
        }
        #region 实现接口 ISender
        /// <summary>
        /// 判断是否连接
        /// </summary>
        public abstract bool Connected { get; }

        /// <summary>
        /// 建立连接
        /// </summary>
        public virtual bool Connect()
        {
            try
            {
                // A live connection that has a listener is torn down first, so the new listener
                // does not run next to the old one.
                if (Connected && !Listener.IsNull())
                {
                    Disconnect();
                    Listener = null;
                }

                // The listener is created before TryConnect, but it starts listening only when the
                // connection succeeded.
                Listener = CreateListenerInstance();
                TryConnect();
                if (Connected)
                {
                    Listener.CreateListener();
                }
                return Connected;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public virtual bool Disconnect()
        {
            try
            {
                Listener.DisposeListener();
            }
            catch (Exception e)
            {
                throw e;
            }

            // Success means Connected no longer reports a connection after the listener is
            // disposed.
            return !Connected;
        }

        public virtual IResponseMessage Send(IRequestMessage request)
        {
            lock (sendlocker)
            {
                try
                {
                    // Receive then waits for the reply within the listener's own timeout while the
                    // lock is still held.
                    TrySend(request.MessageData);
                    var response = Listener.Receive();
                    return response;
                }
                catch (Exception ex)
                {
                    // On any failure, including a receive timeout, the listener is disposed before
                    // the exception is rethrown.
                    Listener.DisposeListener();
                    throw ex;
                }
            }

        }
        /// <summary>
        /// 指定长度的发送指令
        /// </summary>
        /// <param name="request">消息</param>
        /// <param name="length">指定长度</param>
        public virtual IResponseMessage Send(IRequestMessage request, int length)
        {
            // Unlike Send, a failure here leaves the listener running, because nothing catches it.
            lock (sendlocker)
            {

                TrySend(request.MessageData);
                var response = Listener.Receive(length);
                return response;
            }
        }

        public virtual void SendWithoutReceive(IRequestMessage request)
        {
            SendWithoutReceive(request.MessageData);
        }
        /// <summary>
        /// A null encoding falls back to UTF-8.
        /// </summary>
        public virtual void SendWithoutReceive(string str, Encoding encode = null)
        {
            encode = encode ?? Encoding.UTF8;
            SendWithoutReceive(encode.GetBytes(str));
        }

        public virtual void SendWithoutReceive(IEnumerable<byte> data)
        {
            // Copies the sequence into a List<byte>, the type that TrySend and the event handlers
            // take.
            SendWithoutReceive(data.ToList());
        }
        /// <summary>
        /// All no-reply overloads end here; this takes the same lock as Send, so it waits while a
        /// request-reply exchange is in progress.
        /// </summary>
        private void SendWithoutReceive(List<byte> data)
        {
            lock (sendlocker)
            {

                try
                {
                    TrySend(data);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 清理未解析的数据
        /// </summary>
        public virtual bool ResetReceiveQueue()
        {
            return Listener.ResetQueue();
        }

        #endregion


        /// <summary>
        /// 创建一个Listener实例
        /// </summary>
        protected abstract IListener<T> CreateListenerInstance();
        /// <summary>
        /// 尝试连接
        /// </summary>
        protected abstract void TryConnect();
    }

}
