using com.torvinex.network.proto;
using ProtoBuf;
using System.IO;

namespace com.torvinex.network
{
    /**
     * A message received from the server: a reply to a call, or a push
     */
    public class NetworkResponse
    {
        public ClientServerMessageHeader header;
        public byte[] payload;
    }

    /**
     * Encodes message headers with protobuf
     */
    public class HeaderExternalizer
    {
        public byte[] GetBytes(ClientServerMessageHeader header)
        {
            MemoryStream stream = new MemoryStream();
            Serializer.Serialize(stream, header);
            return stream.ToArray();
        }

        public ClientServerMessageHeader GetHeader(byte[] bytes, int offset, int count)
        {
            return Serializer.Deserialize<ClientServerMessageHeader>(new MemoryStream(bytes, offset, count));
        }
    }
}
