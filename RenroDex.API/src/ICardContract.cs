using System.Collections.Generic;

namespace RenroDex.API
{
    /// <summary>
    /// 客户卡的数据协议
    /// </summary>
    public interface ICardContract
    {
        /// <summary>
        /// 自定义密码(十六进制)
        /// </summary>
        string CustomPassword { get; }

        /// <summary>
        /// 出厂密码(十六进制)
        /// </summary>
        string InitialPassword { get; }

        /// <summary>
        /// 使用的扇区: [0] 客户信息, [1] 累计消费
        /// </summary>
        int[] Sector { get; }

        /// <summary>
        /// 最近一次解析的校验错误
        /// </summary>
        string CalibrationError { get; }

        /// <summary>
        /// 客户信息扇区的三块数据解析为客户信息
        /// </summary>
        CustomerInfo Parse(List<List<byte>> blocks);

        /// <summary>
        /// 客户信息转换为客户信息扇区的三块数据
        /// </summary>
        List<List<byte>> Parse(CustomerInfo customer);
    }
}
