/*
 * Holds one built command frame with its parameter length and the sequence number that
 * BuildCommand takes from an Interlocked counter; CreatedDate and OriginalDate both start at
 * construction time.
 */
using System;

namespace RenroDex.API.Command
{
    /// <summary>
    /// 组好的命令
    /// </summary>
    public class CommandMessage : IMessage
    {
        public CommandMessage(byte[] messageCharArray, int dataLen, int mid)
        {
            MessageCharArray = messageCharArray;
            DataLen = dataLen;
            Mid = mid;
            CreatedDate = DateTime.Now;
            OriginalDate = CreatedDate;
        }

        public byte[] MessageCharArray { get; private set; }

        public int Mid { set; get; }

        public int DataLen { get; private set; }

        public DateTime CreatedDate { get; private set; }

        public DateTime OriginalDate { get; private set; }
    }
}
