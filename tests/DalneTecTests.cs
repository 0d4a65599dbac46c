using com.torvinex.network;
using com.torvinex.network.proto;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static com.torvinex.network.NetworkCallCancelledReason;

public class DalneTecTests : NetworkListener
{
    private readonly List<string> events = new List<string>(); // What the network told, in order

    class Listener : INetworkResponseListener
    {
        public string reply;
        public int TimeoutMilliseconds => 0;

        public void OnNetworkResponse(NetworkResponse response)
        {
            reply = Encoding.UTF8.GetString(response.payload);
        }
    }

    void NetworkListener.OnNetworkConnected()
    {
        events.Add("connected");
    }

    void NetworkListener.OnNetworkDisconnected()
    {
        events.Add("disconnected");
    }

    private DalneTec Connect(int port)
    {
        DalneTec network = new DalneTec();
        network.Config.host = "127.0.0.1";
        network.Config.port = port;
        network.NetworkListener = this;
        network.OnPushMessageReceived += push => events.Add(Encoding.UTF8.GetString(push.payload));
        network.OnFatalError = error => events.Add(error.ToString());
        network.OnNetworkCloseForRetry += time => events.Add("close for retry");
        network.OnNetworkConnectedAfterRetry += time => events.Add("connected after retry");
        network.Connect();
        return network;
    }

    private static INetworkCall Send(DalneTec network, string payload, Listener listener)
    {
        // The payload doubles as the header's tokenid.
        return network.Send(new ClientServerMessageHeader { tokenid = payload }, Encoding.UTF8.GetBytes(payload), listener);
    }

    private static TcpListener Listen(out int port)
    {
        // Port 0 lets the system choose a free port; a started listener completes connects into
        // its backlog even before AcceptTcpClient, which gives the tests a server that never
        // answers.
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        port = ((IPEndPoint)server.LocalEndpoint).Port;
        return server;
    }

    [Fact]
    public void CancelledCallIsNeverSentAndDisconnectCancelsByStage()
    {
        DalneTec network = Connect(new GameServer().Port);
        int sends = 0;
        network.OnSend = bytes => sends++;
        INetworkCall received = Send(network, "one", null);
        INetworkCall cancelled = Send(network, "two", null);
        // Cancelled while still queued, so it is never written and sends stays at 1.
        cancelled.Cancel();
        Assert.False(network.FlushCallsBlocking(5)); // Answered, not handed out
        INetworkCall queued = Send(network, "three", null);
        // Disconnect cancels each call by its stage; the greeting push, never handed out, is
        // dropped without being reported.
        network.Disconnect();
        Assert.Equal(1, sends);
        Assert.Equal(DisconnectedBeforeProcessedReply, received.CancelledReason);
        Assert.Equal(ApplicationRequestedCancellation, cancelled.CancelledReason);
        Assert.Equal(DisconnectedBeforeSent, queued.CancelledReason);
        Assert.Equal(new[] { "connected", "disconnected" }, events);
    }

    [Fact]
    public void RepliesReachTheirOwnListenersAlsoAfterPauseAndResume()
    {
        TcpListener silent = Listen(out int port);
        DalneTec network = Connect(port);
        Listener first = new Listener(), second = new Listener();
        network.Send(new ClientServerMessageHeader(), Encoding.UTF8.GetBytes("one"), first, "First");
        network.Update(); // Sent, never answered
        network.Pause();
        network.Config.port = new GameServer().Port; // One that answers
        // Queued behind the call that Pause put back, so first is resent ahead of it.
        Send(network, "two", second);
        network.Resume();
        network.FlushCallsBlocking(5, true);
        Assert.Equal(new[] { "one", "two" }, new[] { first.reply, second.reply });
        // Pause sends no OnNetworkDisconnected; the push is the echoing server's greeting to its
        // first connection.
        Assert.Equal(new[] { "connected", "close for retry", "connected after retry", "connection 1" }, events);
    }

    [Fact]
    public void ConnectionErrors()
    {
        // Stopping at once leaves a port with nothing listening, so the connect is refused.
        Listen(out int port).Stop();
        Connect(port);
        Assert.Equal(new[] { "disconnected", "DISCONNECT" }, events);

        events.Clear();
        TcpListener server = Listen(out port);
        DalneTec network = Connect(port);
        // Set after Connect but before Send, since SendQueued reads it when it prepares the call.
        network.Config.defaultTimeOutMs = 300;
        INetworkCall call = Send(network, "one", null);
        Assert.True(network.FlushCallsBlocking(0.01f)); // Sent, not answered
        // Closing the accepted side makes the reader record DISCONNECT. The next Update then
        // pauses and resumes, and the reconnect lands in the backlog and is never answered. After
        // 300 ms the call times out, and Fail cancels it.
        server.AcceptTcpClient().Close();
        Task.Factory.StartNew(() => network.FlushCallsBlocking(5, true), TaskCreationOptions.LongRunning).Wait(); // Retried, never answered, on a new thread
        Assert.Equal(DisconnectedBeforeReceivedReply, call.CancelledReason);
        Assert.Equal(new[] { "connected", "close for retry", "connected after retry", "disconnected", "TIMEOUT" }, events);

        events.Clear();
        network = Connect(port);
        Send(network, "two", null);
        server.AcceptTcpClient(); // The retried connection
        server.AcceptTcpClient().GetStream().Write(new byte[] { 0, 0, 0, 5, 0, 0, 0, 1, 0xFF }, 0, 9);
        // Update meets the DECODE failure and fails at once, so no retry events appear.
        network.FlushCallsBlocking(5, true);
        Assert.Equal(new[] { "connected", "disconnected", "DECODE" }, events);
    }
}
