/*
 * Runs request/reply calls and server pushes over one TCP connection at a time, with a background
 * thread per connection that only reads. Send just queues a call. Update, on the caller's thread,
 * writes queued calls and moves them into waiting, then hands out what the reader received:
 * replies matched to a waiting call, and pushes that match none. The reader and the caller share
 * waiting, inbound, client and readFailure under one lock. A dropped connection is retried through
 * Pause and Resume; a bad frame, a failed connect or an expired call goes to Fail, which
 * disconnects and cancels the calls still pending.
 */
using com.torvinex.network.proto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace com.torvinex.network
{
    /**
     * The network over TCP: Update, called by Unity each frame, sends the queued calls and hands out replies and pushes
     */
    public class DalneTec : MonoBehaviour, INetwork, ConnectionInfo
    {
        public NetworkConfiguration Config = new NetworkConfiguration();
        public INetworkLoggable Logger;

        private readonly object sync = new object(); // Guards what the reading thread shares
        private readonly List<NetworkCall> queued = new List<NetworkCall>(); // Not yet sent
        private readonly List<NetworkCall> waiting = new List<NetworkCall>(); // Sent, waiting for the reply
        private readonly List<InboundMessage> inbound = new List<InboundMessage>(); // Received, not yet handed out
        private TcpClient client;
        private NetworkErrorType readFailure; // DISCONNECT when closed by the server, or DECODE
        private int uid;

        public event Action<NetworkResponse> OnPushMessageReceived;
        public event NetworkCloseForRetry OnNetworkCloseForRetry;
        public event NetworkConnectedAfterRetry OnNetworkConnectedAfterRetry;
        public NetworkFatalError OnFatalError { private get; set; }
        public Action<byte[]> OnSend { private get; set; }
        public NetworkListener NetworkListener { private get; set; }
        public ConnectionInfo ConnectionInfo => this;
        public DateTime LastSendTime { get; private set; }
        public DateTime LastReceiveTime { get; private set; }
        public NetworkState State { get; private set; }

        /// <summary>
        /// Replies sitting in inbound are not counted, so this can reach zero one Update before the
        /// last reply is handed out.
        /// </summary>
        public int NumberOfRequestsInQueue
        {
            get
            {
                lock (sync)
                {
                    return queued.Count + waiting.Count;
                }
            }
        }

        public void Connect()
        {
            if (Open())
            {
                NetworkListener?.OnNetworkConnected();
            }
        }

        /**
         * After Close the reading thread leaves the lists alone
         */
        public void Disconnect()
        {
            Close();
            // Replies read but not yet handed out cancel their calls, which the reader has already
            // taken out of waiting; pushes among them are dropped.
            inbound.ForEach(message => message.AssociatedCall?.Cancel(NetworkCallCancelledReason.DisconnectedBeforeProcessedReply));
            inbound.Clear();
            // Copies are walked, so a call that leaves these lists while being cancelled does not
            // break the loop.
            Array.ForEach(queued.ToArray(), call => call.Cancel(NetworkCallCancelledReason.DisconnectedBeforeSent));
            Array.ForEach(waiting.ToArray(), call => call.Cancel(NetworkCallCancelledReason.DisconnectedBeforeReceivedReply));
            NetworkListener?.OnNetworkDisconnected();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /**
         * Closes for a retry: the calls not answered go back to the front of the queue
         */
        public void Pause()
        {
            // Close comes first: from then on the reader leaves waiting alone, so it can be moved
            // without the lock.
            Close();
            waiting.ForEach(call => call.ResetStatus());
            // Unanswered calls are resent first, in their old order; inbound is kept for the next
            // Update, and NetworkListener hears of no disconnect.
            queued.InsertRange(0, waiting);
            waiting.Clear();
            OnNetworkCloseForRetry?.Invoke(LastReceiveTime);
        }

        public void Resume()
        {
            // Open reads Config again, so host or port may change while paused; a failed reopen
            // goes to Fail, which disconnects and cancels the pending calls.
            if (Open())
            {
                OnNetworkConnectedAfterRetry?.Invoke(LastReceiveTime);
            }
        }

        public INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener)
        {
            return Send(header, payload, messageListener, null);
        }

        public INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener, string requestTypeName)
        {
            NetworkCall call = new NetworkCall(payload, header, messageListener, this, ++uid, requestTypeName);
            queued.Add(call);
            return call;
        }

        public bool FlushCallsBlocking(float secondsGiven, bool processResponses = false)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(secondsGiven);
            for (bool left = true; left && DateTime.UtcNow < end; Thread.Sleep(1))
            {
                left = NumberOfRequestsInQueue > 0; // Read first, so the last reply is handed out
                if (processResponses)
                {
                    Update();
                }
                else
                {
                    SendQueued();
                }
            }
            // With processResponses this is always false. Otherwise it is true if calls are still
            // queued or unanswered at the deadline; a reply that was read counts as done though it
            // is not handed out, and a lost connection is not retried.
            return !processResponses && NumberOfRequestsInQueue > 0;
        }

        public void Update()
        {
            NetworkErrorType failure;
            lock (sync)
            {
                failure = readFailure;
            }
            if (failure == NetworkErrorType.DECODE)
            {
                Fail(failure, "Undecodable message");
                return;
            }
            if (failure == NetworkErrorType.DISCONNECT)
            {
                // A lost connection is retried at once; SendQueued below resends the calls that
                // Pause put back.
                Pause();
                Resume();
            }
            SendQueued();
            InboundMessage[] received;
            NetworkCall expired;
            lock (sync)
            {
                // inbound is emptied under the lock but handed out after it is released, so
                // listener code never runs while the reader is held up.
                received = inbound.ToArray();
                inbound.Clear();
                // Only the first expired call is taken; its timeout fails the whole connection,
                // but only after the replies below are handed out.
                expired = waiting.Find(call => call.ExpiryTime < DateTime.UtcNow);
            }
            foreach (InboundMessage message in received)
            {
                if (message.AssociatedCall != null)
                {
                    message.AssociatedCall.ProcessResponse(message.Message);
                }
                else
                {
                    OnPushMessageReceived?.Invoke(message.Message);
                }
            }
            if (expired != null)
            {
                Fail(NetworkErrorType.TIMEOUT, "No reply to " + expired.GetLoggingToken());
            }
        }

        /**
         * Called by NetworkCall.Cancel: the call is neither sent nor answered
         */
        internal void CancelCall(NetworkCall call)
        {
            lock (sync)
            {
                queued.Remove(call);
                waiting.Remove(call);
            }
        }

        private bool Open()
        {
            State = NetworkState.Connecting;
            try
            {
                // This constructor connects before returning, so a refused connect throws here;
                // own ties the reader to this one connection even after client changes.
                TcpClient own = client = new TcpClient(Config.host, Config.port);
                State = NetworkState.Connected;
                new Thread(() => Read(own)) { IsBackground = true }.Start();
                return true;
            }
            catch (SocketException e)
            {
                // Fail disconnects, so even a first connect that fails reports
                // OnNetworkDisconnected before OnFatalError.
                Fail(NetworkErrorType.DISCONNECT, e.Message);
                return false;
            }
        }

        private void Close()
        {
            lock (sync)
            {
                client?.Close();
                client = null;
                // Clearing readFailure keeps a failure of the old connection from causing a retry
                // or a DECODE error on the next Update.
                readFailure = NetworkErrorType.UNKNOWN;
                State = NetworkState.NotConnected;
            }
        }

        private void Fail(NetworkErrorType type, string message)
        {
            Disconnect();
            Logger?.LogNetworkError(type + ": " + message);
            OnFatalError?.Invoke(type);
        }

        private void SendQueued()
        {
            while (client != null && queued.Count > 0)
            {
                NetworkCall call = queued[0];
                byte[] bytes = call.PrepareToSend(Config.defaultTimeOutMs);
                queued.RemoveAt(0);
                // The call is in waiting before its bytes go out, so a reply that comes back at
                // once already finds it.
                lock (sync)
                {
                    waiting.Add(call);
                }
                client.GetStream().Write(bytes, 0, bytes.Length);
                LastSendTime = DateTime.UtcNow;
                Logger?.LogNetwork("Sent " + call.GetLoggingToken());
                OnSend?.Invoke(bytes);
            }
        }

        /**
         * The reading thread of one connection: [length of the rest][header length][header][payload]
         */
        private void Read(TcpClient own)
        {
            NetworkStream stream = own.GetStream();
            bool decoding = false;
            try
            {
                while (true)
                {
                    byte[] message = NetworkUtils.readBytes(stream, NetworkUtils.byteArrayToInt(NetworkUtils.readBytes(stream, 4), 0));
                    // A throw from here until decoding is cleared comes from a bad frame, not a
                    // lost connection.
                    decoding = true;
                    int headerLength = NetworkUtils.byteArrayToInt(message, 0);
                    NetworkResponse response = new NetworkResponse
                    {
                        header = Config.headerExternalizer.GetHeader(message, 4, headerLength),
                        payload = message.Skip(4 + headerLength).ToArray()
                    };
                    decoding = false;
                    lock (sync)
                    {
                        // A connection closed or replaced in the meantime drops the message and
                        // ends its thread.
                        if (client != own)
                        {
                            return;
                        }
                        // A push matches no call, so AssociatedCall stays null and Remove changes
                        // nothing.
                        InboundMessage received = new InboundMessage(response) { AssociatedCall = waiting.Find(call => call.IsExpectedResponse(response)) };
                        waiting.Remove(received.AssociatedCall);
                        inbound.Add(received);
                        LastReceiveTime = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception)
            {
                lock (sync)
                {
                    // A read that fails because Close shut this connection is not recorded, so it
                    // causes no retry.
                    if (client == own)
                    {
                        readFailure = decoding ? NetworkErrorType.DECODE : NetworkErrorType.DISCONNECT;
                    }
                }
            }
        }
    }
}
