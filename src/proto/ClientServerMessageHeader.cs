/*
 * Protobuf message header: token id as field 1, compression flag as field 2.
 */
using ProtoBuf;

namespace com.torvinex.network.proto
{
    [ProtoContract]
    public class ClientServerMessageHeader
    {
        [ProtoMember(1)]
        public string tokenid;

        [ProtoMember(2)]
        public bool supportsCompression;
    }
}
