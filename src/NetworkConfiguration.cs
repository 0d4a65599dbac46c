/*
 * Host, port, per-call reply timeout and header codec, which DalneTec reads on each connect, send
 * and read.
 */
namespace com.torvinex.network
{
    public class NetworkConfiguration
    {
        public string host;
        public int port;
        public int defaultTimeOutMs = 10000;
        public bool useCompression;
        public HeaderExternalizer headerExternalizer = new HeaderExternalizer();
    }
}
