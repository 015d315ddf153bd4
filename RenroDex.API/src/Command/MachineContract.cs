/*
 * 消费终端的通讯协议(标准命令)
 *
 * 命令帧: [0] 帧头(标准命令0x7E, 商品机设置0x7D)  [1] 设备地址  [2..3] 单位代码  [4] 执行方式
 *         [5] 命令码  [6..7] 参数长度  [8..] 参数  [最后] 校验和(前面所有字节的CheckSum)
 * 标准命令码: 0x03 记录条数  0x04 获取记录(每次最多16条)  0x05 删除记录(无参数: 刚获取的一批;
 *         2字节: 条数)  0x07 设置(子码 0x0F 按键开关, 0x10 语音开关, 0x12 密码, 0x17 扇区)
 *         0x0E 商品(子码 0x01 商品, 0x02 商品范围, 0x03 小票抬头)  0x0F WiFi(子码 0x01 名称, 0x02 密码)
 * 商品机设置码(帧头0x7D): 0x01 商品  0x02 商品范围  0x04 小票抬头
 * 一件商品18字节: 商品机为 编号2 名称12 单价2(2位小数) 保留2; 0x0E为 子码0x01 编号2 名称12 单价2 保留1;
 *         名称与单价全为FF时删除商品
 *
 * 回复头(USB HID 的一个64字节报告): [0..2] ResponseTerminatorSymbol  [3] 命令码  [4] 结果(0成功)
 *         [5..6] 其后的记录条数  [7..8] 单位代码  [9..10] 其后的记录条数(实时采集设备读这里)
 *         [11] 返回数据长度  [12..] 返回数据
 * 其后的记录每条16字节, 每个报告4条: [0..2] 编号  [3..5] 金额(2位小数)  [6..7] 消费次数  [8] 模式;
 *         前3字节全为00或全为FF的记录是空记录
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RenroDex.API.Command
{
    /// <summary>
    /// 标准命令协议
    /// </summary>
    public class MachineContract : IContract<byte>
    {
        private static int _mid;

        /// <summary>
        /// 帧头
        /// </summary>
        protected virtual byte Head
        {
            get { return 0x7E; }
        }

        public IEnumerable<byte> ResponseTerminatorSymbol
        {
            get { return new byte[] { 0x5A, 0xA5, 0x5A }; }
        }

        public IMessage BuildCommand(MachineBase machine, CommandExecuteType type, byte command, IEnumerable<byte> parameters = null)
        {
            var data = (parameters ?? new byte[0]).ToList();
            var unitCode = string.IsNullOrEmpty(machine.UnitCode) ? new byte[2] : machine.UnitCode.HexToBytes().PadLeft(2);
            var frame = new List<byte> { Head, (byte)machine.Address };
            frame.AddRange(unitCode);
            frame.Add((byte)type);
            frame.Add(command);
            frame.AddRange(data.Count.ToBytes(2));
            frame.AddRange(data);
            frame.Add(frame.CheckSum());
            return new CommandMessage(frame.ToArray(), data.Count, Interlocked.Increment(ref _mid));
        }
    }

    /// <summary>
    /// 商品机设置协议
    /// </summary>
    public class GoodsMachineContract : MachineContract
    {
        protected override byte Head
        {
            get { return 0x7D; }
        }
    }
}
