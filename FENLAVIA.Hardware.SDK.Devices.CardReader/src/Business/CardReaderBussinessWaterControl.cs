/*
 * Encodes a water-control card into 16-byte blocks and writes it through the reader contract,
 * decodes those blocks back into a card object, and runs password reset, clear and password-check
 * passes over the card's sectors. Register and GetWaterControlCard share one layout. Base data
 * sits in blocks 4 to 6, and parameter or collect data starts at block 8. A rotation moves the
 * base blocks into the configured sector and shifts sectors 2 through that sector down by one, and
 * the reader undoes that same rotation. The sector, password and key type reach the base class
 * through the constructor, and the maintenance methods call ReLoad before each per-sector
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using FENLAVIA.Hardware.SDK.Core.Extension ;
using FENLAVIA.Hardware.SDK.Core.DataInteraction ;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Contract ;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.Business
{
    /// <summary>
    /// 用水管理软件相关操作逻辑
    /// </summary>
    public class CardReaderBussinessWaterControl : CardReaderBussiness ,ICardReaderBussinessWaterControl 
    {
        /// <summary>
        /// Passes everything to the base class. The sector defaults to 1, and with sector 1 the
        /// block rotation in Register and GetWaterControlCard moves nothing.
        /// </summary>
        public CardReaderBussinessWaterControl ( ISender sender, CardPasswordType type, String password, Byte sector = 1 ) : base ( sender, type, password, sector ) { }

        /// <summary>
        /// Returns false at once if the serial cannot be read. Otherwise it returns true only if
        /// every non-empty block write succeeds. A duplicate block number makes the dictionary
        /// throw: two LevelDetails with the same Level do this, and so does a Level of 0, which
        /// maps to the already used block 8.
        /// </summary>
        public virtual Boolean Register ( WaterControlCard waterControlCard ) {
            IEnumerable<Byte> serialNo;
            var isOk = _cardReaderContract.ReadSerialNo ( out serialNo );
            if ( ! isOk ) {
                return false;
            }

            // Maps block number to its 16 data bytes. Blocks left null are skipped when writing.
            Dictionary<Byte, List<Byte>> dic = new Dictionary<byte ,List<byte>> ( );

            List<Byte> blockList = new List<byte> ( );

            #region 第一块数据，基本资料卡

            // Each serial byte is stored inverted, so 0x12 becomes 0xED. GetWaterControlCard
            // starts Number at offset 4, so this layout relies on a four-byte serial. With that,
            // 4+3+6+2+1 fills the block exactly.
            blockList.AddRange ( serialNo.Select ( b => ( Byte ) ( 0xff - b ) ) );
            blockList.AddRange ( waterControlCard.Number . ToBytes(3) ); //3个字节，卡片编号，一个集团，最多16,777,216个卡片
            // The name is encoded as GB2312 and padded to six bytes. A null name becomes an empty
            // one.
            blockList.AddRange ( Encoding.GetEncoding ( "GB2312" ) .GetBytes ( waterControlCard.NickName ?? String.Empty ) .PadRight ( 6 ) ); //6个字节，持卡人名称
            blockList.AddRange ( waterControlCard.CompanyCode. ToBytes ( 2 ) ); //2个字节，功能控制代码，0xxx(d370)
            blockList.Add ( waterControlCard.Level ); //1个字节，用水价格本

            dic.Add ( 4 , blockList.PadRight ( 16 ) .ToList() ); //16个字节正好


            #endregion

            #region 第二块控制卡特征信息

            blockList = new List<Byte> ( );
            // Each field in this block is followed by a one-byte CheckSum of its own bytes, which
            // GetWaterControlCard recomputes and compares. The fields total 12 bytes, padded to
            // 16.
            blockList.Add ( ( Byte ) waterControlCard.CardType ); //1个字节，卡片类型
            blockList.Add ( new Byte [ ] { ( Byte ) waterControlCard.CardType } .CheckSum ( ) ); //1个字节，验证上一字节
            blockList.AddRange ( waterControlCard.FreeTimeSum . ToBytes ( 4 ) );  //4个字节,免费时长
            blockList.Add ( waterControlCard.FreeTimeSum . ToBytes ( 4 ) .CheckSum( ) ); //1个字节，验证上一字节
            blockList.AddRange ( waterControlCard.FreeTrafficSum . ToBytes ( decimalPlaces: 2, totalWidth: 4 ) );//4个字节,免费水量
            blockList.Add ( waterControlCard.FreeTrafficSum. ToBytes ( decimalPlaces: 2, totalWidth: 4 ) .CheckSum()  ); //1个字节，验证上一字节
            dic.Add ( 5 , blockList.PadRight ( 16 ) .ToList() );

            #endregion

            #region 第三块控制卡特征信息

            blockList = new List<Byte> ( );
            // Three money fields and the last purchase date take three bytes each, plus a checksum
            // each, making exactly 16 bytes. Amounts are encoded with two decimal places.
            blockList.AddRange ( waterControlCard.Balance . ToBytes ( decimalPlaces: 2, totalWidth: 3 ) );  //3个字节,用户余额
            blockList.Add ( waterControlCard.Balance . ToBytes ( decimalPlaces: 2, totalWidth: 3 ) .CheckSum() ); //1个字节，验证上一字节
            blockList.AddRange ( waterControlCard.DayAmountSum . ToBytes ( decimalPlaces: 2, totalWidth: 3 ) );  //3个字节,日累计水量金额
            blockList.Add ( waterControlCard.DayAmountSum . ToBytes ( decimalPlaces: 2, totalWidth: 3 ) .CheckSum() ); //1个字节，验证上一字节
            blockList.AddRange ( waterControlCard.MonthAmountSum . ToBytes ( decimalPlaces: 2, totalWidth: 3 ) );  //3个字节,月累计水量金额
            blockList.Add ( waterControlCard.MonthAmountSum . ToBytes ( decimalPlaces: 2, totalWidth: 3 ) .CheckSum() ); //1个字节，验证上一字节
            blockList.AddRange ( waterControlCard.LastPayDateTime . ToDateByte ( ) );  //3个字节,上次购水日期
            blockList.Add ( waterControlCard.LastPayDateTime . ToDateByte ( ) .CheckSum() ); //1个字节，验证上一字节
            dic.Add ( 6 , blockList.PadRight ( 16 ) .ToList ( ) );
            #endregion

            // Parameter cards add blocks 8 and 9 and two blocks per price level.
            // GetWaterControlCard reads these fields back at the same offsets, for example Sector
            // at offset 6 and the six-byte KEY A at offsets 8 to 13.
            if ( waterControlCard is WaterControlParameterCard ) {

                #region 第八块参数卡特性数据

                var parameterCard = waterControlCard as WaterControlParameterCard;

                blockList = new List<Byte> ( );
                blockList.AddRange ( parameterCard.DeviceConpanyCode . ToBytes ( 2 ) ); //2个字节，使用设备厂家代码
                blockList.Add(parameterCard.UseConpanyCode. ToByte () ); //1个字节，是否为指定厂家使用
                blockList.AddRange ( parameterCard.DeviceID . ToBytes ( 2 ) ); //2个字节，设备ID下限（含），ID＿Low=高位*256＋低位
                blockList.Add ( 0x01 ); //1个字节，设置块
                blockList.Add ( parameterCard.Sector ); //1个字节，扇区号
                blockList.Add ( 0x01 ); //1个字节，设置块（KEY A)
                blockList.AddRange ( parameterCard.PasswordTypeA .HexToBytes() ); //6个字节，KEY A
                blockList.Add ( 0x01 ); //1个字节，设置块（KEY B）
                dic.Add ( 8 , blockList.PadRight ( 16 ) .ToList ( ) );

                #endregion

                #region 第9块参数卡速率与时间数据

                blockList = new List<Byte> ( );
                blockList.Add ( parameterCard.DelayDeduction ); //1个字节，计时扣水时延（单位：0.5秒）
                blockList.Add ( 0x01 ); //1个字节，设置块
                // CurrentTime occupies offsets 2 to 7, where the reader expects it. The 0x01 bytes
                // at offsets 1 and 8 are not read back.
                blockList.AddRange ( parameterCard.CurrentTime. ToDateTimeByte () ); //6个字节，设置参数卡时间
                blockList.Add ( 0x01 ); //1个字节，设置块
                dic.Add ( 9 , blockList.PadRight ( 16 ) .ToList ( ) );

                #endregion

                #region 用水价格本

                // Level L goes to blocks 4*(2+L) and 4*(2+L)+1, so Level 1 uses blocks 12 and 13
                // and Level 13 uses 60 and 61, the range GetWaterControlCard scans. Both numbers
                // are a multiple of four or one more, so neither is ever a block whose number plus
                // one is a multiple of four.
                parameterCard . LevelDetails. ForEach ( l => {
                    blockList = new List<Byte> ( );
                    blockList.AddRange ( l . DayAmountLimit . ToBytes ( decimalPlaces: 2 , totalWidth: 2 ) );  //2个字节,当金额总量大于等于此值时，需要支付全部机械表全部水量
                    blockList.AddRange ( l . MonthlyAmountLimit . ToBytes ( decimalPlaces: 2 , totalWidth: 2 ) );  //2个字节,当金额总量大于等于此值时，需要支付全部机械表全部水量
                    blockList.AddRange ( l . TimingAmount . ToBytes ( decimalPlaces: 2 , totalWidth: 2 ) );  //2个字节,计时扣水水费单价
                    blockList.AddRange ( l . TimingCycle . ToBytes ( 2 ) );  //2个字节,计时扣水水费计时时间
                    blockList.AddRange ( l . TrafficAmount . ToBytes ( decimalPlaces: 2 , totalWidth: 2 ) );  //2个字节,计量扣水水费单价
                    blockList.AddRange ( l . TrafficCycle . ToBytes ( decimalPlaces: 2 , totalWidth: 2 ) );  //2个字节,计量扣水水量
                    blockList.AddRange ( l . MinimumAmount . ToBytes ( decimalPlaces: 2 , totalWidth: 2 ) );  //2个字节,最低扣费金额
                    blockList.Add ( l . Pattern ); //1个字节，模式
                    dic.Add ( ( Byte ) ( 4 * ( 2+l . Level ) ) , blockList.PadRight ( 16 ) .ToList ( ) );

                    blockList = new List<Byte> ( );
                    blockList.AddRange ( l . FreeTime . ToBytes ( 4 ) );  //4个字节,免费时长
                    blockList.AddRange ( l . FreeTraffic . ToBytes ( decimalPlaces: 2 , totalWidth: 4 ) );  //4个字节,免费水量
                    dic.Add ( ( Byte ) ( 4 * ( 2+l . Level )+1 ) , blockList.PadRight ( 16 ) .ToList ( ) );
                } );
                #endregion
            }

            // Only the header block 8 is written for a collect card. The per-device blocks that
            // the reader decodes are not filled here.
            if ( waterControlCard is WaterControlCollectCard ) {

                var collectCard = waterControlCard as WaterControlCollectCard;

                // Rejects a range wider than 76. For example, StartDeviceID 100 allows EndDeviceID
                // up to 176.
                if ( collectCard .StartDeviceID+ 76 < collectCard .EndDeviceID ) {
                    throw new ArgumentOutOfRangeException ( "EndDeviceID" );
                }

                blockList = new List<Byte> ( );
                blockList.AddRange ( collectCard . StartDeviceID . ToBytes ( 2 ) ); //2个字节，起始设备ID
                blockList.Add ( collectCard . StartDeviceID . ToBytes ( 2 ) .CheckSum ( ) ); //1个字节，验证上一字节
                blockList.AddRange ( collectCard . EndDeviceID . ToBytes ( 2 ) ); //2个字节，结束设备ID
                blockList.Add ( collectCard . EndDeviceID . ToBytes ( 2 ) .CheckSum ( ) ); //1个字节，验证上一字节
                dic.Add ( 8 , blockList.PadRight ( 16 ) .ToList ( ) );
            }

            #region 写卡操作

            Boolean isok = true;

            // Adds a null entry for every block number from 0 to 63 that has no data, so the shift
            // below can index any block without a missing-key exception.
            Enumerable.Range ( 0 , 64 ) .ToList ( ) .ForEach ( s => {
                if ( ! dic .Keys .Contains ( ( Byte ) s ) ) {
                    dic .Add ( ( Byte ) s , null );
                }
            } );

            // Keeps copies of the base blocks before the shift overwrites blocks 4 to 6.
            Byte [ ] keyValue0 = new Byte [ 16 ] ;
            Byte [ ] keyValue1 = new Byte [ 16 ] ;
            Byte [ ] keyValue2 = new Byte [ 16 ] ;
            dic [ 4 ] .CopyTo ( keyValue0 );
            dic [ 5 ] .CopyTo ( keyValue1 );
            dic [ 6 ] .CopyTo ( keyValue2 );

            // Moves each data block of sectors 2 through _sector down one sector, skipping blocks
            // whose number plus one is a multiple of four. With _sector 3, blocks 8 to 10 go to 4
            // to 6 and blocks 12 to 14 go to 8 to 10. With _sector 1 the loop does not run.
            for ( Byte i = 8 ; i < 4*(_sector+1 ) ; i++ ) {
                if ( ( i+1 ) % 4 != 0 )
                    dic [ ( Byte ) ( i-4 ) ] = dic [ i ];
            }

            // The saved base blocks then fill the configured sector's three data blocks, for
            // example 12 to 14 for sector 3. GetWaterControlCard reverses this rotation.
            dic [ ( Byte ) ( 4 * _sector ) ] = keyValue0 .ToList (); //保存原来的值
            dic [ ( Byte ) ( 4 * _sector+1 ) ] = keyValue1 .ToList ( ); //保存原来的值
            dic [ ( Byte ) ( 4 * _sector+2 ) ] = keyValue2 .ToList ( ); //保存原来的值

            // Logs the planned content of each physical block after the rotation.
            Enumerable.Range ( 0 , 64 ) .ToList ( ) .ForEach ( s => {
                if ( dic .Keys .Contains ( (Byte)s ) && ! dic [ ( Byte ) ( s ) ] .IsNullOrNoItems() ) {
                    Console .WriteLine ( "块{0}将写入数据:{1}" , s , dic [ ( Byte ) ( s ) ] .ToHexStringWithSpace() );
                } else {
                    Console .WriteLine ( "块{0}不会写入数据" , s );
                }
            } );

            foreach ( var kv in dic ) {
                if ( ! kv . Value .IsNullOrNoItems ( ) ) {
                    // Write is evaluated before isok, so a failed block does not stop later blocks
                    // from being written. The result is false if any write failed.
                    isok = _cardReaderContract.Write ( _type , kv .Key , kv .Value ) && isok;
                }
            }

            #endregion

            return isok;
        }

        /// <summary>
        /// Returns null in three cases: a block read fails, the type block is all zeros, or a
        /// collect card's block 8 is all zeros. It throws an Exception on any checksum mismatch. It
        /// first reads block 4*_sector+1, because that is where Register leaves base block 5 after
        /// rotation.
        /// </summary>
        public virtual WaterControlCard GetWaterControlCard ( ) {

            IEnumerable<Byte> outbuff = new List<Byte> ( );
            var isok = _cardReaderContract.Read( _type , ( byte ) ( 4*_sector+1 ) , out outbuff );
            if ( ! isok ) {
                return null;
            }

            // The first byte of that block is the card type. Its checksum is verified later, from
            // the un-rotated copy of the same block.
            var cardType = ( WaterControlCard.WaterControlCardType ) outbuff .ToList ( ) [ 0 ];

            WaterControlCard card = null;
            List<Byte> blockSector = new List<Byte> ( ) {
                ( Byte ) ( 4 * _sector ),
                ( Byte ) ( 4 * _sector+1 ),
                ( Byte ) ( 4 * _sector+2 )
            };

            // 用户卡 and other types read only the configured sector's three data blocks. Parameter
            // and collect cards read every data block from 4 to 63, skipping 7, 11 and each later
            // fourth block.
            if (
                    cardType == WaterControlCard.WaterControlCardType.参数设置卡
                ||  cardType == WaterControlCard.WaterControlCardType.参数读取卡
                ) {
                blockSector = Enumerable.Range ( 4 , 64-4 ) .Where ( i => ( i+1 ) % 4 != 0 ) .Select ( i => ( byte ) i ) .ToList ( );
                card = new WaterControlParameterCard ( );
            } else if ( cardType == WaterControlCard.WaterControlCardType.采集卡 ) {
                blockSector = Enumerable.Range ( 4 , 64-4 ) .Where ( i => ( i+1 ) % 4 != 0 ) .Select ( i => ( byte ) i ) .ToList ( );
                card = new WaterControlCollectCard ( );
            } else {
                card = new WaterControlCard ( );
            }

            Dictionary<Byte, List<Byte>> dic = new Dictionary<byte , List<byte>> ( );

            // Blocks not read are stored as null, so every key from 4 to 63 exists for the reverse
            // shift.
            for ( Byte i = 4 ; i < 64 ; i++ ) {
                if ( ! blockSector .Contains ( i ) ) {
                    dic .Add ( i , null );
                } else {
                    IEnumerable<Byte> outbuffi = new List<Byte> ( );
                    isok = _cardReaderContract .Read ( _type , i , out outbuffi );
                    if ( ! isok ) {
                        return null;
                    }
                    dic .Add ( i , outbuffi as List<Byte> );
                }
            }

            if ( dic .IsNullOrNoItems( ) ) {
                return null;
            }

            // An all-zero type block is treated as a card with nothing registered.
            if ( ! dic [ ( Byte ) ( 4 * _sector + 1 ) ] .Any ( t => t != 0 ) ) {
                return null;
            }

            // Logs physical block numbers, before the rotation is undone.
            Enumerable.Range ( 0 , 64 ) .ToList ( ) .ForEach ( s => {
                if ( dic .Keys .Contains ( ( Byte ) s ) && ! dic [ ( Byte ) ( s ) ] .IsNullOrNoItems ( ) ) {
                    Console .WriteLine ( "块{0}读取到数据:{1}" , s , dic [ ( Byte ) ( s ) ] .ToHexStringWithSpace ( ) );
                } else {
                    Console .WriteLine ( "块{0}没有访问或读取失败" , s );
                }
            } );

            Byte [ ] keyValue0 = new Byte [ 16 ];
            Byte [ ] keyValue1 = new Byte [ 16 ];
            Byte [ ] keyValue2 = new Byte [ 16 ];
            dic [ ( Byte ) ( 4 * _sector ) ] .CopyTo ( keyValue0 );
            dic [ ( Byte ) ( 4* _sector+1 ) ] .CopyTo ( keyValue1 );
            dic [ ( Byte ) ( 4* _sector+2 ) ] .CopyTo ( keyValue2 );
            // Undoes the shift from Register. Walking down from 4*_sector-1, each data block moves
            // up one sector, and then the saved sector blocks return to 4 to 6. With _sector 3,
            // blocks 10, 9, 8 go to 14, 13, 12, and blocks 6, 5, 4 go to 10, 9, 8. Descending
            // order copies each block before anything overwrites it.
            for ( Byte i = ( Byte ) ( 4 * _sector -1) ; i >= 4 ; i-- ) {
                if ( ( i+1 ) % 4 != 0 )
                    dic [ ( Byte ) ( i+4 ) ] = dic [ i ];
            }

            dic [ 4 ] = keyValue0 .ToList ( ); //还原的值
            dic [ 5 ] = keyValue1 .ToList ( ); //还原的值
            dic [ 6 ] = keyValue2 .ToList ( ); //还原的值

            #region 第二块数据，基本资料卡

            // Number starts at offset 4, after the four inverted serial bytes, which are not
            // compared with the card here.
            var blockList = dic [ 4 ]; //16个字节正好
            card .Number = ( UInt32 ) ( blockList .GetRange ( 4 , 3 ).ToInt32 ( ) );
            // NickName decodes all six bytes, including any padding Register added.
            card .NickName = Encoding.GetEncoding ( "GB2312" ) .GetString ( blockList .GetRange ( 7 , 6 ) .ToArray ( ) );
            card .CompanyCode = ( UInt16 ) ( blockList .GetRange ( 13 , 2 ).ToInt32 ( ) );
            card .Level = blockList [ 15 ];

            #endregion

            #region 第三块控制卡卡特征信息

            blockList = dic [ 5 ]; //16个字节正好
            // Each field's checksum byte is recomputed and compared. A mismatch throws instead of
            // returning null, so corrupt data and unreadable data reach the caller differently.
            if ( blockList .GetRange ( 0 , 1 ).CheckSum ( ) != blockList [ 1 ] )
                throw new Exception ( "CardType CheckSum Error" );
            // CardType takes the value read earlier, which is the same byte now that the rotation
            // is undone.
            card .CardType = cardType;

            if ( blockList .GetRange ( 2 , 4 ).CheckSum ( ) != blockList [ 6 ] ) {
                throw new Exception ( "FreeTimeSum CheckSum Error" );
            }
            card .FreeTimeSum = blockList .GetRange ( 2 , 4 ).ToUInt32 ( ); //4个字节,免费时长

            if ( blockList .GetRange ( 7 , 4 ).CheckSum ( ) != blockList [ 11 ] ) {
                throw new Exception ( "FreeTrafficSum CheckSum Error" );
            }
            card .FreeTrafficSum = blockList .GetRange ( 7 , 4 ).ToDecimal ( decimalPlaces: 2 );  //4个字节,免费水量

            #endregion

            #region 第四块控制卡特征信息

            blockList = dic [ 6 ]; //16个字节正好
            if ( blockList .GetRange ( 0 , 3 ).CheckSum ( ) != blockList [ 3 ] )
                throw new Exception ( "Balance CheckSum Error" );
            card . Balance = blockList . GetRange ( 0 , 3 ) . ToDecimal ( decimalPlaces: 2 ); //       3个字节,用户余额


            if ( blockList .GetRange ( 4 , 3 ).CheckSum ( ) != blockList [ 7 ] )
                throw new Exception ( "DayAmountSum CheckSum Error" );
            card . DayAmountSum = blockList . GetRange ( 4 , 3 ) . ToDecimal ( decimalPlaces: 2); //     3个字节,日累计水费


            if ( blockList . GetRange ( 8 , 3 ) .CheckSum ( ) != blockList [ 11 ] )
                throw new Exception ( "MonthAmountSum CheckSum Error" );
            card . MonthAmountSum = blockList . GetRange ( 8 , 3 ) . ToDecimal ( decimalPlaces: 2); //   3个字节,月累计水费


            if ( blockList . GetRange ( 12 , 3 ) .CheckSum ( ) != blockList [ 15 ] )
                throw new Exception ( "LastPayDateTime CheckSum Error" );
            card . LastPayDateTime = ( blockList . GetRange ( 12 , 3 ) .ToDate ( ) );    //     3个字节，上次购水日期

            #endregion

            #region 第五块参数卡特征信息

            // Parameter-card fields come from blocks 8 and 9 at the offsets Register wrote. The
            // 0x01 bytes are skipped.
            if ( card is WaterControlParameterCard ) {
                WaterControlParameterCard parameterCard = card as WaterControlParameterCard;

                blockList = dic [ 8 ]; //16个字节正好
                parameterCard . DeviceConpanyCode = ( UInt16 ) blockList . GetRange ( 0 , 2 ) .ToInt32 ( ); //2个字节，使用设备厂家代码
                parameterCard . UseConpanyCode = blockList [ 2 ] .ToBoolean ( ); //1个字节，是否为指定厂家使用
                parameterCard . DeviceID = ( UInt16 ) blockList . GetRange ( 3 , 2 ) .ToInt32 ( ); //   2个字节，设备ID下限（含）
                parameterCard . Sector = blockList [ 6 ]; //              1个字节，扇区号
                parameterCard . PasswordTypeA = blockList . GetRange ( 8 , 6 ) .ToHexString ( ); //         6个字节，起始密码


                blockList = dic [ 9 ]; //16个字节正好
                parameterCard . DelayDeduction = blockList [ 0 ];//                   1个字节，计时扣水时延
                parameterCard . CurrentTime = blockList . GetRange ( 2 , 6 ) .ToDateTime ();//              6个字节，参数卡时间（以此参数时间为准）

                parameterCard . LevelDetails = new List<WaterControlParameterCard.LevelDetail> ( );
                // Level i-2 is read from block 4*i, the inverse of Register's 4*(2+Level). So i
                // from 3 to 15 covers Levels 1 to 13 in blocks 12 to 60. An all-zero first block
                // means that level is absent and is not added. An all-zero second block leaves
                // FreeTime and FreeTraffic at their defaults.
                for ( int i = 3 ; i < 16 ; i++ ) {
                    WaterControlParameterCard.LevelDetail detail = new WaterControlParameterCard.LevelDetail ( );
                    detail . Level = ( Byte ) ( i-2 );

                    blockList = dic [ ( Byte ) ( 4 * ( i ) ) ]; //16个字节正好
                    if ( blockList .Any ( t => t != 0 ) ) {
                        detail . DayAmountLimit = blockList . GetRange ( 0 , 2 ) .ToDecimal ( decimalPlaces: 2 );  //2个字节,当金额总量大于等于此值时，需要支付全部机械表全部水量
                        detail . MonthlyAmountLimit = blockList . GetRange ( 2 , 2 ) .ToDecimal ( decimalPlaces: 2 );  //2个字节,当金额总量大于等于此值时，需要支付全部机械表全部水量
                        detail . TimingAmount = blockList . GetRange ( 4 , 2 ) .ToDecimal ( decimalPlaces: 2 ); //2个字节,计时扣水水费单价
                        detail . TimingCycle = ( UInt16 ) blockList . GetRange ( 6 , 2 ) .ToInt32 ( ); //2个字节,计时扣水水费计时时间
                        detail . TrafficAmount = blockList . GetRange ( 8 , 2 ) .ToDecimal ( decimalPlaces: 2 ); //2个字节,计量扣水水费单价
                        detail . TrafficCycle = blockList . GetRange ( 10 , 2 ) .ToDecimal ( decimalPlaces: 2 ); //2个字节,计量扣水水量
                        detail . MinimumAmount = blockList . GetRange ( 12 , 2 ) .ToDecimal ( decimalPlaces: 2 ); //2个字节,最低扣费金额

                        detail . Pattern = blockList [ 14 ];//       1个字节，模式       

                        blockList = dic [ ( Byte ) ( 4 * ( i ) + 1 ) ]; //16个字节正好
                        if ( blockList .Any ( t => t != 0 ) ) {
                            detail . FreeTime = blockList . GetRange ( 0 , 4 ) .ToUInt32 ( ); //4个字节,免费时长
                            detail . FreeTraffic = blockList . GetRange ( 4 , 4 ) .ToDecimal ( decimalPlaces: 2 );  //4个字节,免费水量
                        }

                        parameterCard . LevelDetails . Add ( detail );
                    }
                }
            }
            #endregion

            #region 第五块采集卡特征信息

            if ( card is WaterControlCollectCard ) {

                WaterControlCollectCard collectCard = card as WaterControlCollectCard;

                blockList = dic [ 8 ];
                if ( !blockList .Any ( t => t != 0 ) )
                    return null;


                // StartDeviceID and EndDeviceID each carry the checksum byte Register appended, at
                // offsets 2 and 5.
                if ( blockList .GetRange ( 0 , 2 ) .CheckSum ( ) != blockList [ 2 ] )
                    throw new Exception ( "StartDeviceID CheckSum Error" );
                collectCard . StartDeviceID = ( UInt16 ) blockList .GetRange ( 0 , 2 ) .ToInt32 ( );//         2个字节，起始设备ＩＤ

                if ( blockList .GetRange ( 3 , 2 ) .CheckSum ( ) != blockList [ 5 ] )
                    throw new Exception ( "EndDeviceID CheckSum Error" );
                collectCard . EndDeviceID = ( UInt16 ) blockList .GetRange ( 3 , 2 ) .ToInt32 ( );//         2个字节，结束设备ＩＤ

                collectCard . Details = new List<WaterControlCollectCard . Detail> ( );
                // Visits blocks 9 and 10, then the three data blocks of each sector from 3 to 15.
                // It skips block 8, which holds the header. The 41 blocks give 82 details
                // regardless of EndDeviceID.
                for ( int i = 2 ; i < 16 ; i++ ) {
                    for ( int j = 0 ; j < 3 ; j++ ) {
                        if ( i == 2 && j==0 ) continue;
                        blockList = dic [ ( Byte ) ( 4 * ( i )+j ) ]; //16个字节正好

                        WaterControlCollectCard . Detail detailFirst = new WaterControlCollectCard . Detail ( );
                        // With n = 3*(i-2)+j running from 1 to 41, the two devices in a block are
                        // StartDeviceID+2n-2 and StartDeviceID+2n-1. Block 9 holds Start and
                        // Start+1, block 12 (n = 3) holds Start+4 and Start+5, and block 62 holds
                        // Start+80 and Start+81.
                        detailFirst . DeviceID = ( UInt16 ) ( collectCard . StartDeviceID + 2*( 3 * ( i - 2 )+j )-2 ); //设备ID
                        detailFirst . Amount = blockList. GetRange ( 0 , 4 ) .ToDecimal ( decimalPlaces: 2 );       //4个字节表示水费
                        detailFirst . Traffic = blockList . GetRange ( 4 , 4 ) .ToDecimal ( decimalPlaces: 2 );     //4个字节表示水量
                        collectCard . Details .Add ( detailFirst ) ;

                        WaterControlCollectCard . Detail detailNext = new WaterControlCollectCard . Detail ( );
                        detailNext.DeviceID = ( UInt16 ) (collectCard .StartDeviceID+2*( 3*( i-2 )+j )-2+1); //设备ID
                        detailNext.Amount = blockList.GetRange ( 8 , 4 ) .ToDecimal ( decimalPlaces: 2 );     //4个字节表示水费
                        detailNext.Traffic = blockList.GetRange ( 12 , 4 ) .ToDecimal ( decimalPlaces: 2 );       //4个字节表示水量
                        collectCard . Details .Add ( detailNext ) ;
                    }
                }

            }
            #endregion

            return card;
        }

        /// <summary>
        /// 用户卡 touches only the configured sector. Other types go through each sector from 15 down
        /// to _sector, calling ReLoad before each ReSetPassword. The &amp;= operator does not
        /// short-circuit, so every sector is attempted and the result is false if any sector
        /// failed.
        /// </summary>
        public virtual Boolean ReSetWaterControlCardPassword ( WaterControlCard.WaterControlCardType waterControlCardType ,  String newPassword ) {

            Boolean isok = true;

            if ( waterControlCardType == WaterControlCard.WaterControlCardType.用户卡) {
                ReLoad ( _password , _sector );
                isok = ReSetPassword ( newPassword , _sector ) && isok;
            } else {
                for ( Byte i = 15 ; i >= _sector ; i-- ) {
                    ReLoad  ( _password , i );
                    var result = ReSetPassword ( newPassword , i );
                    Console .WriteLine ( "{0}@{1}" , i , result );
                    isok &= result;
                }
            }
            return isok;
        }

        /// <summary>
        /// Uses the same sector choice as the password reset. Clear(i) is evaluated before isok, so
        /// a failure on one sector does not skip the rest.
        /// </summary>
        public virtual Boolean ClearWaterControlCard ( WaterControlCard.WaterControlCardType waterControlCardType ) {

            Boolean isok = true;

            if ( waterControlCardType == WaterControlCard.WaterControlCardType.用户卡 ) {
                ReLoad ( _password , _sector );
                isok = Clear ( _sector );
            } else {
                for ( Byte i = 15 ; i >= _sector ; i-- ) {
                    ReLoad ( _password , i );
                    isok = Clear ( i ) && isok;
                }
            }
            return isok;
        }

        /// <summary>
        /// For 用户卡, returns the password check of the configured sector alone. For other types,
        /// returns true only if every sector from 15 down to _sector passes, and each check runs
        /// even after an earlier failure.
        /// </summary>
        public virtual Boolean CheckWaterControlCardPassword( WaterControlCard.WaterControlCardType waterControlCardType) {

            Boolean isok = true;


            if ( waterControlCardType == WaterControlCard.WaterControlCardType.用户卡 ) {
                ReLoad ( _password , _sector );
                isok = CheckCardPassword ( _sector );
            } else {
                for ( Byte i = 15 ; i >= _sector ; i-- ) {
                    ReLoad ( _password , i );
                    isok = CheckCardPassword ( i ) && isok;
                }
            }

            return isok;
        }
    }
}
