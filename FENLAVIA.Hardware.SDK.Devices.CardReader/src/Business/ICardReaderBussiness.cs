/*
 * Declares standard-card reader operations: beeping, reading card fields, registering, clearing,
 * loading, and resetting or checking passwords, most paired with overloads that take a sector.
 */
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Business
{
    public interface ICardReaderBussiness
    {
        void Beep();

        bool Clear();

        /// <summary>
        /// A call to Clear with no argument binds to the parameterless overload, not to this
        /// default; the same holds for the other sector-taking pairs.
        /// </summary>
        bool Clear(byte sector=1);

        int GetCardNumber();

        int GetCompanyCode();

        StandardCard GetStandardCard();

        string GetSerialNo();

        void Load();

        void ReLoad(string newpassword);

        void Load(byte sector = 1);

        void ReLoad(string newpassword, byte sector = 1);

        bool Register(StandardCard standardCard);

        bool ReSetPassword(string newPassword);

        bool CheckCardPassword();

        bool ReSetPassword(string newPassword, byte sector = 1);

        bool CheckCardPassword(byte sector = 1);
    }
}
