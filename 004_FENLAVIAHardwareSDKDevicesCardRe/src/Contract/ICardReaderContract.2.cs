using System;
using System.Collections.Generic;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Contract
{
    public enum CardPasswordType
        : byte
    {
        TypeA = 0x00,
        TypeB = 0x04
    }

    public interface ICardReaderContract : IDisposable
    {
        void Call(out IEnumerable<byte> hardwareType, out IEnumerable<byte> softwareVersion, out IEnumerable<byte> ChipSerialNo);
        void Beep();
        bool LoadPassword(CardPasswordType cardPasswordType, byte sector, IEnumerable<byte> password);
        bool Read(CardPasswordType cardPasswordType, byte block, out IEnumerable<byte> data);
        bool Write(CardPasswordType cardPasswordType, byte block, IEnumerable<byte> data);

        bool ReadSerialNo(out IEnumerable<byte> serialNo); 

    }
}
