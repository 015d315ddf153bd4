/*
 * Drives a card reader through a fixed set of commands over a supplied ISender. Each operation
 * puts its arguments into a CardReaderRequestMessage body, resets the sender's receive queue and
 * sends the frame. Every operation except Beep then treats the reply as a
 * CardReaderResponseMessage and passes it to CardReaderResponeProcess, which returns a success
 * flag and an error text. Every operation holds a lock on the sender, so one request and its reply
 * finish before the next request is sent. The constructor's isThrowException flag decides whether
 * a failed Call, Read, Write or ReadSerialNo throws or quietly returns false or null.
 */
using FENLAVIA.Hardware.SDK.Core.DataInteraction;
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Devices.CardReader.DataProcess;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;
using System;
using System.Collections.Generic;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Contract
{
    /// <summary>
    /// 卡片读写器协议接口
    /// </summary>
    public class CardReaderContract : ICardReaderContract, IDisposable
    {
        /// <summary>
        /// 数据交互模块
        /// </summary>
        private ISender _sender;

        /// <summary>
        /// 响应消息处理
        /// </summary>
        private CardReaderResponeProcess _responeProcess;

        /// <summary>
        /// When true, failed replies in Call, Read, Write and ReadSerialNo throw an Exception
        /// carrying the looked-up error text. When false, those methods report failure through
        /// false or null outputs instead.
        /// </summary>
        private bool _isThrowException;

        #region ------------------ public ------------------------- 

        /// <summary>
        /// 构造函数，需要提供通讯信道的实例
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="isThrowException"></param>
        public CardReaderContract(ISender sender, bool isThrowException = false)
        {
            // Without a sender no command could be sent, so construction fails at once with a
            // plain Exception.
            if (sender.IsNull())
            {
                throw new Exception("必须提供数据交互模块的实例");
            }

            _isThrowException = isThrowException;

            _sender = sender;

            // There is one response processor per contract. It holds the error-code table that its
            // constructor fills.
            _responeProcess = new CardReaderResponeProcess();
        }

        /// <summary>
        /// 蜂鸣
        /// </summary>
        void ICardReaderContract.Beep()
        {
            // Locking on the shared sender keeps another thread from sending between this request
            // and its reply. Any other code that locks the same sender instance is serialized with
            // it too.
            lock (_sender)
            {
                List<byte> data = new List<byte>();

                CardReaderRequestMessage requestMsg = new CardReaderRequestMessage();

                // Beep sends an empty body, and Parse pads it to the default 18 bytes. The value
                // returned by Send is not used, so no reply is checked.
                requestMsg.BuildRequest(CardReaderMessage.Command.Beep, data);

                // The receive queue is reset before every Send in this class, so each reply is
                // read after its own request.
                _sender.ResetReceiveQueue();

                _sender.Send(requestMsg);
            }
        }

        /// <summary>
        /// 连接建立后要求卡片读写器回应
        /// </summary>
        /// <param name="hardwareType"></param>
        /// <param name="softwareVersion"></param>
        /// <param name="chipSerialNo"></param>
        void ICardReaderContract.Call(out IEnumerable<byte> hardwareType, out IEnumerable<byte> softwareVersion, out IEnumerable<byte> chipSerialNo)
        {
            lock (_sender)
            {
                // The out values start as null so they are set even when the reply reports failure
                // and nothing is thrown.
                hardwareType = null;
                softwareVersion = null;
                chipSerialNo = null;

                List<byte> data = new List<byte>();

                CardReaderRequestMessage requestMsg = new CardReaderRequestMessage();

                requestMsg.BuildRequest(CardReaderMessage.Command.Call, data);

                _sender.ResetReceiveQueue();

                // The reply from Send is cast with as, so a reply of any other type becomes null
                // here.
                CardReaderResponseMessage responeMsg = _sender.Send(requestMsg) as CardReaderResponseMessage;

                var result = _responeProcess.GetResponeResult(responeMsg);

                if (result.Key)
                {
                    // The fields are read at fixed body offsets: hardware type at bytes 4–5,
                    // software version at 6–8, and chip serial at 9–13. All of these fall inside
                    // the 16-byte body that BuildRespone extracts.
                    hardwareType = new byte[2] { responeMsg.DataBody[4], responeMsg.DataBody[5] };

                    softwareVersion = new byte[3] { responeMsg.DataBody[6], responeMsg.DataBody[7], responeMsg.DataBody[8] };

                    chipSerialNo = responeMsg.DataBody.GetRange(9, 5);
                }
                else
                {
                    if(_isThrowException)
                    {
                        throw new Exception(result.Value);
                    }
                }
            }
        }

        /// <summary>
        /// 加载密码
        /// </summary>
        /// <param name="cardPasswordType"></param>
        /// <param name="sector"></param>
        /// <param name="password"></param>
        bool ICardReaderContract.LoadPassword(CardPasswordType cardPasswordType, byte sector, IEnumerable<byte> password)
        {
            lock (_sender)
            {
                List<byte> data = new List<byte>();

                // The body is laid out as the password type byte, then the sector, then the
                // password bytes in the order given.
                data.Add((byte)cardPasswordType);

                data.Add(sector);

                data.AddRange(password);

                CardReaderRequestMessage requestMsg = new CardReaderRequestMessage();

                requestMsg.BuildRequest(CardReaderMessage.Command.LoadPassword, data);

                _sender.ResetReceiveQueue();

                CardReaderResponseMessage responeMsg = _sender.Send(requestMsg) as CardReaderResponseMessage;

                var result = _responeProcess.GetResponeResult(responeMsg);

                // Only the success flag is returned here. The error text is dropped, and
                // _isThrowException is not consulted.
                return result.Key;
            }
        }

        /// <summary>
        /// 读卡
        /// </summary>
        /// <param name="cardPasswordType"></param>
        /// <param name="block"></param>
        /// <param name="data"></param>
        bool ICardReaderContract.Read(CardPasswordType cardPasswordType, Byte block, out IEnumerable<byte> data)
        {
            lock (_sender)
            {
                List<byte> reqMsgData = new List<byte>();

                // The body is the password type byte followed by the block number. Parse pads it
                // to 18 bytes.
                reqMsgData.Add((byte)cardPasswordType);

                reqMsgData.Add(block);

                CardReaderRequestMessage requestMsg = new CardReaderRequestMessage();

                requestMsg.BuildRequest(CardReaderMessage.Command.Read, reqMsgData);

                _sender.ResetReceiveQueue();

                CardReaderResponseMessage responeMsg = _sender.Send(requestMsg) as CardReaderResponseMessage;

                var result = _responeProcess.GetResponeResult(responeMsg);

                if (result.Key)
                {
                    // On success the whole 16-byte reply body is handed back as the block's
                    // content.
                    data = responeMsg.DataBody;

                    return true;
                }
                else
                {
                    if (_isThrowException)
                    {
                        throw new Exception(result.Value);
                    }
                }
            }

            // This is reached only on failure when _isThrowException is false.
            data = null;

            return false;
        }

        /// <summary>
        /// 写卡
        /// </summary>
        /// <param name="cardPasswordType"></param>
        /// <param name="block"></param>
        /// <param name="data"></param>
        bool ICardReaderContract.Write(CardPasswordType cardPasswordType, Byte block, IEnumerable<byte> data)
        {
            lock (_sender)
            {
                // A null data argument is replaced by an empty list, so the write still sends a
                // fully padded block.
                data = data ?? new List<byte>();

                List<byte> reqMsgData = new List<byte>();

                reqMsgData.Add((byte)cardPasswordType);

                reqMsgData.Add(block);

                // The 2 prefix bytes plus 16 padded data bytes make 18 bytes, which equals the
                // request's default BodyLength.
                reqMsgData.AddRange(data.PadRight(16));

                CardReaderRequestMessage requestMsg = new CardReaderRequestMessage();

                requestMsg.BuildRequest(CardReaderMessage.Command.Write, reqMsgData);

                _sender.ResetReceiveQueue();

                CardReaderResponseMessage responeMsg = _sender.Send(requestMsg) as CardReaderResponseMessage;

                var result = _responeProcess.GetResponeResult(responeMsg);

                if (result.Key)
                {
                    return true;
                }
                else
                {
                    if (_isThrowException)
                    {
                        throw new Exception(result.Value);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 读取序列号
        /// </summary>
        /// <param name="serialNo"></param>
        bool ICardReaderContract.ReadSerialNo(out IEnumerable<byte> serialNo)
        {
            lock (_sender)
            {
                List<byte> data = new List<byte>();

                CardReaderRequestMessage requestMsg = new CardReaderRequestMessage();

                requestMsg.BuildRequest(CardReaderMessage.Command.ReadSerialNo, data);

                _sender.ResetReceiveQueue();

                CardReaderResponseMessage responeMsg = _sender.Send(requestMsg) as CardReaderResponseMessage;

                var result = _responeProcess.GetResponeResult(responeMsg);

                if (result.Key)
                {
                    // The serial number is the first four bytes of the reply body.
                    serialNo = responeMsg.DataBody.GetRange(0, 4);

                    return true;
                }
                else
                {
                    if (_isThrowException)
                    {
                        throw new Exception(result.Value);
                    }
                }

                serialNo = null;
            }

            return false;
        }

        #endregion

        #region IDisposable Support
        /// <summary>
        /// This flag makes a second Dispose call do nothing.
        /// </summary>
        private bool disposedValue = false; // 要检测冗余调用

        /// <summary>
        /// 释放资源
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disposing the contract disconnects the channel it was given. The sender is
                    // then released from this object.
                    _sender.Disconnect();
                    _sender = null;
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {            
            Dispose(true);
        }
        #endregion
    }
}
