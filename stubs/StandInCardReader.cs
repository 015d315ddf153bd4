// Stand-in for the card reader device and the contactless card on it (the real hardware is not
// part of this repository). It holds one card of 16 sectors x 4 blocks x 16 bytes, the last block
// of each sector its trailer (key A, 4 access bytes, key B), and answers the reader frames that
// CardReaderRequestMessage builds (66 99, command, 18-byte body, checksum) with the frame that
// CardReaderResponseMessage reads (66 99, command, result code, 16-byte body, checksum).
using System;
using System.Collections.Generic;
using System.Linq;
using FENLAVIA.Hardware.SDK.Core.Extension;

namespace Stubs
{
    /// <summary>
    /// 非接触式卡片（16扇区，每扇区4块，每块16字节）
    /// </summary>
    public class StandInCard
    {
        public byte[] SerialNo { get; }

        public byte[][] Blocks { get; } = new byte[64][];

        public StandInCard(uint serialNo)
        {
            SerialNo = serialNo.ToBytes(4).ToArray();
            for (var i = 0; i < 64; i++)
            {
                Blocks[i] = i % 4 == 3
                    ? "FFFFFFFFFFFFFF078069FFFFFFFFFFFF".HexToBytes().ToArray()
                    : new byte[16];
            }
            SerialNo.CopyTo(Blocks[0], 0);
            Blocks[0][4] = SerialNo.CardReaderCheckXor();
        }

        /// <summary>
        /// 扇区的密码：A密码在尾块0~5字节，B密码在10~15字节
        /// </summary>
        public byte[] Key(byte type, int sector)
        {
            return Blocks[sector * 4 + 3].Skip(type == 0x04 ? 10 : 0).Take(6).ToArray();
        }
    }

    /// <summary>
    /// 卡片读写器
    /// </summary>
    public class StandInCardReader
    {
        private readonly Dictionary<int, byte[]> _keys = new Dictionary<int, byte[]>();

        public StandInCard Card { get; private set; }

        public int BeepCount { get; private set; }

        public byte[] HardwareType { get; set; } = { 0x01, 0x02 };

        public byte[] SoftwareVersion { get; set; } = { 0x01, 0x00, 0x03 };

        public byte[] ChipSerialNo { get; set; } = { 0x20, 0x26, 0x12, 0x18, 0x01 };

        /// <summary>
        /// 放上一张卡片，取代原来的卡片
        /// </summary>
        public void PutCard(StandInCard card)
        {
            Card = card;
        }

        /// <summary>
        /// 拿走卡片
        /// </summary>
        public void TakeCard()
        {
            Card = null;
        }

        /// <summary>
        /// 处理一个请求帧，返回响应帧；不是读写器的帧时不回应（null）
        /// </summary>
        public byte[] Answer(IList<byte> request)
        {
            if (request.Count != 22 || request[0] != 0x66 || request[1] != 0x99
                || request.Skip(2).Take(19).CardReaderCheckSum() != request[21])
            {
                return null;
            }
            var command = request[2];
            var body = request.Skip(3).Take(18).ToArray();
            var data = new byte[16];
            var result = Execute(command, body, data);
            var reply = new List<byte> { 0x66, 0x99, command, result };
            reply.AddRange(data);
            reply.Add(reply.Skip(2).Where((b, i) => i != 1).CardReaderCheckSum());
            return reply.ToArray();
        }

        private byte Execute(byte command, byte[] body, byte[] data)
        {
            switch (command)
            {
                case 0x01: // 呼叫
                    HardwareType.CopyTo(data, 4);
                    SoftwareVersion.CopyTo(data, 6);
                    ChipSerialNo.CopyTo(data, 9);
                    return 0;
                case 0x02: // 蜂鸣
                    BeepCount++;
                    return 0;
                case 0x03: // 加载密码
                    if (body[1] > 15)
                    {
                        return 1;
                    }
                    _keys[body[0] << 8 | body[1]] = body.Skip(2).Take(6).ToArray();
                    return 0;
                case 0x04: // 读卡
                case 0x05: // 写卡
                    // Any block is read or written on the loaded key alone; the four access bytes
                    // in the trailer are never consulted, unlike a MIFARE Classic card, which
                    // allows or refuses each operation by them.
                    var error = Authenticate(body[0], body[1]);
                    if (error != 0)
                    {
                        return error;
                    }
                    var block = Card.Blocks[body[1]];
                    if (command == 0x04)
                    {
                        block.CopyTo(data, 0);
                        if (body[1] % 4 == 3)
                        {
                            Array.Clear(data, 0, 6); // A密码读不出
                        }
                        return 0;
                    }
                    if (body[1] == 0)
                    {
                        return 5; // 厂商块只读
                    }
                    Array.Copy(body, 2, block, 0, 16);
                    return 0;
                case 0x06: // 读序列号
                    if (Card == null)
                    {
                        return 1;
                    }
                    Card.SerialNo.CopyTo(data, 0);
                    return 0;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// 寻卡并以加载的密码认证块所在的扇区：0成功，3寻卡错误，4授权失败，5块号错误
        /// </summary>
        private byte Authenticate(byte type, byte block)
        {
            if (Card == null)
            {
                return 3;
            }
            if (block > 63)
            {
                return 5;
            }
            byte[] key;
            if (!_keys.TryGetValue(type << 8 | block / 4, out key) || !key.SequenceEqual(Card.Key(type, block / 4)))
            {
                return 4;
            }
            return 0;
        }
    }
}
