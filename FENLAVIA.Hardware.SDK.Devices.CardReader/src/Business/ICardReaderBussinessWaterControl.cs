/*
 * Declares water-control card operations: registering and reading a WaterControlCard, plus
 * resetting the password, clearing and checking the password, each of the last three done per
 * WaterControlCardType.
 */
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Business
{
   public interface ICardReaderBussinessWaterControl
   {
       bool Register(WaterControlCard waterControlCard);

       WaterControlCard GetWaterControlCard();

       bool ReSetWaterControlCardPassword(WaterControlCard.WaterControlCardType waterControlCardType,string newPassword);

       bool ClearWaterControlCard(WaterControlCard.WaterControlCardType waterControlCardType);

       bool CheckWaterControlCardPassword(WaterControlCard.WaterControlCardType waterControlCardType);

   }
}
