using System;
using com.torvinex.network.proto;

namespace com.torvinex.network
{
    public interface INetwork
	{
	    void Connect();
		void Disconnect();
        void Pause();
        void Resume();
		void Dispose();
	    /// <summary>
	    /// The second overload also takes a request type name. Calls come back as INetworkCall
	    /// handles for status and cancellation.
	    /// </summary>
	    INetworkCall Send (ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener);
		INetworkCall Send (ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener, string requestTypeName);

		/**
		 * Blocks until all requests are flushed.  Also can optionally return back futher responses.
		 * 
		 * RETURNS true if there are still messages which have not been flushed and processResponses is false.
		 */
		bool FlushCallsBlocking(float secondsGiven, bool processResponses = false);

		int NumberOfRequestsInQueue { get; }

        /// <summary>
        /// Push messages and retry notices are events that allow several subscribers. Fatal error,
        /// send and listener hooks are set-only properties that cannot be read back.
        /// </summary>
        event Action<NetworkResponse> OnPushMessageReceived;

        NetworkFatalError OnFatalError { set; }

        Action<byte[]> OnSend { set; }

        NetworkListener NetworkListener { set; }
        
        ConnectionInfo ConnectionInfo { get; }
        
        event NetworkCloseForRetry OnNetworkCloseForRetry;

        event NetworkConnectedAfterRetry OnNetworkConnectedAfterRetry;
	}
}
