/*
 * Defines connection states, a listener for connect and disconnect events, and callback types for
 * closing and reconnecting during a retry.
 */
namespace com.torvinex.network {
    public enum NetworkState {
        NotConnected,
        Connecting,
        Connected
    }

    public interface NetworkListener
    {
        void OnNetworkConnected();
        void OnNetworkDisconnected();
    }

    /// <summary>
    /// Both retry callbacks carry the time of the last received message.
    /// </summary>
    public delegate void NetworkCloseForRetry(System.DateTime lastMessageReceiveTime);
    public delegate void NetworkConnectedAfterRetry(System.DateTime lastMessageReceiveTime);
}
