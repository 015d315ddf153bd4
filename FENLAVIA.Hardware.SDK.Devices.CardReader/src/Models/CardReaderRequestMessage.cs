/*
 * Builds outgoing card-reader frames. BuildRequest stores the command and body, checks that the
 * header and body are present, and calls Parse. Parse lays out the frame as header, command,
 * padded body, checksum and the base class's foot bytes. The finished frame is exposed through
 * IRequestMessage.MessageData.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Core.Models;
using System;
using System.Collections.Generic;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Models
{
    /// <summary>
    /// 卡片读写器请求消息
    /// </summary>
    internal class CardReaderRequestMessage : CardReaderMessage, IRequestMessage
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="bodylength"></param>
        public CardReaderRequestMessage(int bodylength = 18)
        {
            // The body is padded to this length. With the default of 18, the command byte plus
            // body gives 19 checksummed bytes.
            BodyLength = bodylength;

            // Every request starts with this fixed two-byte header.
            DataHead = new List<Byte> { 0x66, 0x99 };
        }

        /// <summary>
        /// 构造请求消息
        /// </summary>
        /// <param name="command"></param>
        /// <param name="bodyData"></param>
        public void BuildRequest(Command command, List<byte> bodyData )
        {
            CommandCode = command;

            DataBody = bodyData;

            if (DataHead.IsNull() || DataBody.IsNull())
            {
                throw new ArgumentNullException("并非消息的每一部分都完整无误，请检查消息体");
            }
           
            Parse();
        }

        /// <summary>
        /// 将请求消息转换为一个字节集合
        /// </summary>
        /// <returns></returns>
        protected override List<byte> Parse()
        {
            List<Byte> checkData = new List<byte>();

            checkData.Add((byte)_commandCode);

            // The checksum covers the command byte and the padded body, but not the header or
            // foot.
            checkData.AddRange(_dataBody.PadRight(BodyLength));

            _checkSumer = checkData.CardReaderCheckSum();

            _messageData = new List<byte>();

            _messageData.AddRange(_dataHead);
            _messageData.AddRange(checkData);
            _messageData.Add(_checkSumer);
            _messageData.AddRange(_dataFoot);

            return _messageData;
        }

        /// <summary>
        /// _messageData is filled by Parse, so read this only after BuildRequest has run.
        /// </summary>
        List<byte> IRequestMessage.MessageData => _messageData;
    }
}
