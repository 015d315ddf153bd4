/*
 * Defines contracts for hardware messages: requests expose their outgoing bytes, and responses
 * fill themselves from received bytes.
 */
using System.Collections.Generic;

namespace FENLAVIA.Hardware.SDK.Core.Models
{
    public interface IRequestMessage
    {
        List<byte> MessageData { get; }
    }
    public interface IResponseMessage
    {
        void BuildRespone(IEnumerable<byte> responeBody);
        /// <summary>
        /// Overload that also passes a body length along with the bytes.
        /// </summary>
        void BuildRespone(IEnumerable<byte> responeBody,int bodylength);
    }

}
