// Stand-in for the maker's xEngine wire messages. A frame is an 8-byte header (int32 message type,
// int32 body length, little-endian) followed by the UTF-8 JSON of the message's public properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace xEngine.Framework
{
    public enum kvKey { ENT_SERv, ENT_CNCT }

    public enum kvStatusCode { STC_XWM_ACCPT, STC_XWM_ERR }

    public enum kvErrorCode { NONE, XWEM_Validity }

    public class PacketBuffer
    {
        public byte[] Buffer { get; }
        public int Length { get; }

        public PacketBuffer(byte[] buffer, int length, bool flag)
        {
            Buffer = buffer;
            Length = length;
        }
    }

    /// <summary>Buffers received bytes until a whole frame is there.</summary>
    public class xWireParseState
    {
        internal readonly MemoryStream m_buffer = new MemoryStream();

        public int MessageType { get; private set; }

        public void AppendData(byte[] data, int length)
        {
            m_buffer.Write(data, 0, length);
        }

        public bool TryParseHeader()
        {
            byte[] buf = m_buffer.GetBuffer();
            if (m_buffer.Length < 8 || m_buffer.Length < 8 + BitConverter.ToInt32(buf, 4))
                return false;
            MessageType = BitConverter.ToInt32(buf, 0);
            return true;
        }

        internal byte[] TakeBody()
        {
            byte[] all = m_buffer.ToArray();
            int length = BitConverter.ToInt32(all, 4);
            m_buffer.SetLength(0);
            m_buffer.Write(all, 8 + length, all.Length - 8 - length);
            return all.Skip(8).Take(length).ToArray();
        }
    }

    public class xWireMessageBase
    {
        static readonly Dictionary<int, Type> s_types = new Dictionary<int, Type>
        {
            { 1, typeof(xwmStatusReport) },
            { 2, typeof(xwmAttachment) },
            { 3, typeof(xwmWebPortalReport) },
            { 4, typeof(xwmWebPortalAddUpdate) },
        };

        public Guid MessageUid { get; set; }
        public kvKey SendingEntityUidType { get; set; }
        public Guid SendingEntityUid { get; set; }
        public kvKey RecipientEntityUidType { get; set; }
        public Guid RecipientEntityUid { get; set; }

        /// <summary>Takes the parsed frame off the buffer; null for an unknown message type.</summary>
        public static xWireMessageBase Deserialize(xWireParseState ps)
        {
            string body = Encoding.UTF8.GetString(ps.TakeBody());
            return s_types.TryGetValue(ps.MessageType, out Type type)
                ? (xWireMessageBase)JsonConvert.DeserializeObject(body, type)
                : null;
        }

        public byte[] Serialize()
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
            int type = s_types.First(t => t.Value == GetType()).Key;
            return BitConverter.GetBytes(type).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        }
    }

    public class xwmStatusReport : xWireMessageBase
    {
        public kvStatusCode StatusCode { get; set; }
        public kvErrorCode ErrorCode { get; set; }
        public string StatusMessage { get; set; }
    }

    public class xwmAttachment : xWireMessageBase
    {
        public string Directory { get; set; }
        public string FileKey { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public byte[] BinaryBlob { get; set; }
    }

    public class xwmWebPortalAddUpdate : xWireMessageBase
    {
        public int Sid { get; set; }
        public string Accno { get; set; }
        public string ClientId { get; set; }
        public string Mrn { get; set; }
        public string VisitId { get; set; }
        public string Creds { get; set; }
        public string Url { get; set; }
    }

    /// <summary>An add/update that carries the report PDF.</summary>
    public class xwmWebPortalReport : xwmWebPortalAddUpdate
    {
        public byte[] BinaryBlob { get; set; }
    }
}
