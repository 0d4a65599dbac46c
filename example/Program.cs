/**
 * Does Unity's part against the game server stand-in
 */
using com.torvinex.network;
using com.torvinex.network.proto;
using System;
using System.Text;
using System.Threading;

/// <summary>
/// Also serves as the reply listener: OnNetworkResponse prints the payload after the header's
/// tokenid, which these default headers leave null, so it prints as empty, as in "Reply : hello".
/// </summary>
class Program : INetworkResponseListener
{
    public int TimeoutMilliseconds => 0;

    public void OnNetworkResponse(NetworkResponse response)
    {
        Console.WriteLine("Reply " + response.header.tokenid + ": " + Encoding.UTF8.GetString(response.payload));
    }

    static void Main()
    {
        DalneTec network = new DalneTec();
        network.Config.host = "127.0.0.1";
        network.Config.port = new GameServer().Port;
        network.OnPushMessageReceived += push => Console.WriteLine("Push: " + Encoding.UTF8.GetString(push.payload));
        network.OnFatalError = error => Console.WriteLine("Fatal error: " + error);
        network.Connect();
        network.Send(new ClientServerMessageHeader(), Encoding.UTF8.GetBytes("hello"), new Program(), "Hello");
        network.Send(new ClientServerMessageHeader(), Encoding.UTF8.GetBytes("again"), new Program(), "Again");
        // Sleeping 16 ms between Updates imitates frames; the loop stops once no call is queued or
        // waiting.
        for (bool left = true; left; Thread.Sleep(16))
        {
            left = network.NumberOfRequestsInQueue > 0; // Read first, so a frame hands out the last reply
            network.Update();
        }
        network.Disconnect();
    }
}
