using com.torvinex.network.proto;
using System;
using System.Text;

namespace com.torvinex.network
{
    public enum NetworkCallStatus
    {
        Queued,                                                         // Message queued for send in net, not yet sent
        Sent,                                                           // Message sent to server
        Received,                                                       // Response received from server, waiting for app processing
        Cancelled,                                                      // Message didn't get sent/received in time, or application cancelled
    }

    public enum NetworkCallCancelledReason
    {
        Unknown,

        DisconnectedBeforeSent,                                         // Before call dispatch (added to pending calls), network disconnected
        DisconnectedBeforeReceivedReply,                                // After call dispatch (pending), network disconnected
        DisconnectedBeforeProcessedReply,                               // After receive reply (added to responses), network disconnected

        ApplicationRequestedCancellation,                               // Application cancelled explicitly
    }

    /**
     * NetworkCall represents an established NetworkCall 
     */
    internal class NetworkCall : INetworkCall
    {
        // intentionally instantiated in managed thread to avoid unnecessary GC allocations
        [ThreadStatic] private static StringBuilder sb = new StringBuilder(); 

	    private byte[] payload;
	    private ClientServerMessageHeader header;
	    private INetworkResponseListener responseListener;
	    private DalneTec network;                                      // Our network
	    private int uid;
	    private string loggingName;                                     // Name used for logging purposes

	        public NetworkCall(byte[] payload, ClientServerMessageHeader header, INetworkResponseListener responseListener, DalneTec network, int uid, string loggingName)
        {
            this.payload = payload;
            this.header = header;
            this.responseListener = responseListener;
            this.network = network;
            this.uid = uid;
            this.loggingName = loggingName;
        }

        /**
         * Called by the caller to obtain the token name used by this call
         */
        public string GetTokenName()
        {
            EnsureTokenName();

            return header.tokenid;
        }

        /**
         * Called by the caller to obtain the logging token used to log network calls
         */
        public string GetLoggingToken()
        {
            EnsureTokenName();

            sb.Length = 0;
            // A loggingName of "Hello" gives "Hello-Program-1-…".
            if (!String.IsNullOrEmpty(loggingName)) { sb.Append(loggingName).Append('-'); }
            sb.Append(header.tokenid);

            return sb.ToString();
        }

        private void EnsureTokenName()
        {
            // [ThreadStatic] initializes sb only on the first thread that uses the class, so other
            // threads start with null.
            if (sb == null)
            {
                sb = new StringBuilder();
            }
            // A caller's own tokenid is kept. Otherwise listener type Program with uid 1 gives
            // "Program-1-" plus the current ticks, and no listener gives "unknown-1-…". The token
            // is written into the caller's header object.
            if (String.IsNullOrEmpty(header.tokenid))
            {
                string responseListenerName = responseListener != null ? responseListener.GetType().Name : "unknown";

                sb.Length = 0;
                sb.Append(responseListenerName);
                sb.Append('-').Append(uid);
                sb.Append('-').Append(DateTime.UtcNow.Ticks);

                header.tokenid = sb.ToString();
            }
        }

        /**
         * Processes the users request for a call, encodes the header and payload into a length-prefixed message
         */
        public byte[] PrepareToSend(int defaultTimeOutMs)
        {
            EnsureTokenName();

            Status = NetworkCallStatus.Sent;
            
            int timeOutMs = responseListener != null ? responseListener.TimeoutMilliseconds : defaultTimeOutMs;
            // A positive listener timeout wins. Zero, a negative value or no listener uses the
            // default, counted from now. Resending after Pause restarts it.
            ExpiryTime = DateTime.UtcNow.AddMilliseconds(timeOutMs > 0 ? timeOutMs : defaultTimeOutMs);
	        
	        NetworkConfiguration config = network.Config;

            // This is taken from the configuration on every send, overwriting the caller's value.
            header.supportsCompression = config.useCompression;

            // Externalize Header
            byte[] headerBytes = config.headerExternalizer.GetBytes(header);

			byte[] headerByteLength = NetworkUtils.intToByteArray(headerBytes.Length);
            // The length prefix excludes itself. A 6-byte header and a 5-byte payload give
            // messageLength 4 + 6 + 5 = 15, and 19 bytes in all.
            int messageLength = headerByteLength.Length + headerBytes.Length + payload.Length;

            byte[] messageLengthBytes = NetworkUtils.intToByteArray(messageLength);
            byte[] fullMessage = new byte[messageLengthBytes.Length + messageLength];

            int offset = 0;
            Buffer.BlockCopy(messageLengthBytes, 0, fullMessage, offset, messageLengthBytes.Length); offset += messageLengthBytes.Length;
            Buffer.BlockCopy(headerByteLength, 0, fullMessage, offset, headerByteLength.Length); offset += headerByteLength.Length;
            Buffer.BlockCopy(headerBytes, 0, fullMessage, offset, headerBytes.Length); offset += headerBytes.Length;
            Buffer.BlockCopy(payload, 0, fullMessage, offset, payload.Length);

            return fullMessage;
        }

        /**
         * Called by Network to check whether this is the expected response for this call.
         */
        public bool IsExpectedResponse(NetworkResponse response)
        {
	        return header.tokenid == response.header.tokenid;
        }

        /**
         * Called by the network to process the response to this call and pass it to the response listener.
         */
        public void ProcessResponse(NetworkResponse response)
        {
            // A cancelled call never reaches its listener, even when its reply came.
            if (Status == NetworkCallStatus.Cancelled || response == null)
            {
                return;
            }

            Status = NetworkCallStatus.Received;
            
            if (responseListener != null)
            {
                responseListener.OnNetworkResponse(response);
            }
        }

        /**
         * Called by the network to restore this NetworkCall to the queued state.
         */
        public void ResetStatus()
        {
            // ExpiryTime stays as it is until PrepareToSend sets a new one.
            Status = NetworkCallStatus.Queued;
        }

        /**
         * Called by the caller to cancel this network call.
         */
        public void Cancel()
        {
            Cancel(NetworkCallCancelledReason.ApplicationRequestedCancellation);
        }

        public void Cancel(NetworkCallCancelledReason reason)
        {
            // This overwrites any earlier status, Received included, and takes the call out of
            // both network lists.
            CancelledReason = reason;
            Status = NetworkCallStatus.Cancelled;
            
            // This uses UnityEngine.Object's bool conversion, which in Unity is also false for a
            // destroyed component.
            if (network)
            {
                network.CancelCall(this);
            }
        }

        public NetworkCallStatus Status { get; private set; }
        public DateTime ExpiryTime { get; private set; }
        public NetworkCallCancelledReason CancelledReason { get; private set; }
    }
}
