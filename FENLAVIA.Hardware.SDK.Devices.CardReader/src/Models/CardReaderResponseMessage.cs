/*
 * Decodes a raw card-reader reply into its header, command, result code and 16-byte body. It then
 * rebuilds the frame bytes by the same layout the request uses. The contract reads DataBody at
 * fixed offsets and passes ResultChecker to the response processor.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Models
{
    /// <summary>
    /// 卡片读写器响应消息
    /// </summary>
    public class CardReaderResponseMessage : CardReaderMessage, IResponseMessage
    {
        private byte _resultChecker;

        /// <summary>
        /// 结果校验码
        /// </summary>
        public byte ResultChecker { get => _resultChecker; set => _resultChecker = value; }


        /// <summary>
        /// 构造响应消息
        /// </summary>
        /// <param name="responeBody"></param>
        public void BuildRespone(IEnumerable<byte> responeBody)
        {
            // The expected layout is bytes 0–1 header, byte 2 command, byte 3 result code, and
            // bytes 4–19 body. Input shorter than 20 bytes makes GetRange or the indexer throw.
            List<byte> data = responeBody.ToList();

            DataHead = data.GetRange(0, 2);

            CommandCode =(Command) data[2];

            DataBody = data.GetRange(4, 16);

            ResultChecker = data[3];

            Parse();
        }

        /// <summary>
        /// 将响应消息转字节数组
        /// </summary>
        /// <returns></returns>
        protected override List<byte> Parse()
        {
            List<Byte> checkData = new List<byte>();

            checkData.Add((byte)_commandCode);
            checkData.AddRange(_dataBody);

            // The checksum is computed over the command byte and the body. The result code is not
            // part of the rebuilt frame.
            _checkSumer = checkData.CardReaderCheckSum();

            _messageData = new List<byte>();

            _messageData.AddRange(_dataHead);
            _messageData.AddRange(checkData);
            _messageData.Add(_checkSumer);
            _messageData.AddRange(_dataFoot);

            return _messageData;
        }

        /// <summary>
        /// 不支持指定消息体长度的构造方式
        /// </summary>
        /// <param name="responeBody"></param>
        /// <param name="bodylength"></param>
        void IResponseMessage.BuildRespone(IEnumerable<byte> responeBody, int bodylength)
        {
            // Only the one-argument BuildRespone is usable; this overload, which takes a body
            // length, always throws.
            throw new NotSupportedException();
        }
    }
}
