/*
 * Turns a card-reader reply into a pass/fail result and a readable message. A result code of zero
 * means success. Any other code is looked up in a table keyed by the hex text of the command code
 * joined with the hex text of the result code.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;
using System.Collections.Generic;

namespace FENLAVIA.Hardware.SDK.Devices.CardReader.DataProcess
{
    /// <summary>
    /// 卡片读写器响应消息处理
    /// </summary>
    internal class CardReaderResponeProcess
    {
        /// <summary>
        /// 错误代码与错误信息
        /// </summary>
        private Dictionary<string, string> errorDictionary = new Dictionary<string, string>();

        /// <summary>
        /// 构造函数
        /// </summary>
        public CardReaderResponeProcess()
        {
            // The keys are two characters, grouped by command: "1x" entries are for Call, "2x" for
            // Beep and so on through "6x" for ReadSerialNo. The second character is the result
            // code.
            errorDictionary.Add("11", "Call错误");

            errorDictionary.Add("21", "蜂鸣错误");

            errorDictionary.Add("31", "加载密码错误");

            errorDictionary.Add("41", "读卡请求错误");
            errorDictionary.Add("42", "读卡重叠错误");
            errorDictionary.Add("43", "读卡寻卡错误");
            errorDictionary.Add("44", "读卡授权失败");
            errorDictionary.Add("45", "读卡错误");

            errorDictionary.Add("51", "写卡请求错误");
            errorDictionary.Add("52", "写卡重叠错误");
            errorDictionary.Add("53", "写卡寻卡错误");
            errorDictionary.Add("54", "写卡授权错误");
            errorDictionary.Add("55", "写卡错误");

            errorDictionary.Add("61", "读序列号错误");
        }

        /// <summary>
        /// 获取响应结果及错误信息
        /// </summary>
        /// <param name="responeMessage"></param>
        /// <returns></returns>
        public KeyValuePair<bool, string> GetResponeResult(CardReaderResponseMessage responeMessage)
        {
            // A result code of 0 means success and gives an empty message. Any other value fetches
            // an error message for that command and code.
            if (responeMessage.ResultChecker == 0)
            {
                return new KeyValuePair<bool, string>(true, string.Empty);
            }
            else
            {
                return new KeyValuePair<bool, string>(false, GetErrorMessage(responeMessage.CommandCode, responeMessage.ResultChecker));
            }
        }

        /// <summary>
        /// 根据结果校验码判断是否成功
        /// </summary>
        /// <param name="resultChecker"></param>
        /// <returns></returns>
        public bool GetResponeResult(byte resultChecker)
        {
            // This overload applies the same zero-means-success rule to a bare result code,
            // without building a message.
            return resultChecker == 0;
        }

        /// <summary>
        /// 根据命令和错误代码获取错误信息
        /// </summary>
        /// <param name="command"></param>
        /// <param name="resultChecker"></param>
        /// <returns></returns>
        string GetErrorMessage(CardReaderMessage.Command command, byte resultChecker)
        {
            string msg = string.Empty;

            // The lookup key is built by concatenation, so it only matches a table entry if the
            // two hex strings together equal one of the two-character keys.
            if (errorDictionary.TryGetValue($"{((byte)command).ToHexString()}{resultChecker.ToHexString()}", out msg))
            {
                return msg;
            }
            else
            {
                // Any pair of command and code that is not in the table falls back to this generic
                // message.
                return "发生了不可预知的错误";
            }
        }
    }
}
