/*
 * Declares a message contract exposing raw bytes, a data length and two timestamps; only Mid is
 * writable.
 */
using System;

namespace RenroDex.API
{
    public interface IMessage
    {
        byte[] MessageCharArray { get; }

        int Mid { set; get; }

        int DataLen { get; }

        DateTime CreatedDate { get; }

        DateTime OriginalDate { get; }
    }
}
