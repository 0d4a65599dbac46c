/*
 * A handle to a queued or sent request that exposes its status and can be cancelled.
 */
namespace com.torvinex.network
{
    public interface INetworkCall
    {
		NetworkCallStatus Status { get; }
        NetworkCallCancelledReason CancelledReason { get; }

        void Cancel();
        void Cancel(NetworkCallCancelledReason reason);
    }
}
