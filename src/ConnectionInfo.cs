/*
 * Read-only connection state with the times of the last send and receive.
 */
using System;

namespace com.torvinex.network
{
    public interface ConnectionInfo
    {
        DateTime LastSendTime { get; }
        DateTime LastReceiveTime { get; }
        NetworkState State { get; }
    }
}
