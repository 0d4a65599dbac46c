/**
 * Stand-in for the game server: greets each connection with a push, then echoes each request as its reply
 */
using com.torvinex.network;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class GameServer
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public GameServer()
    {
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    private void Accept()
    {
        for (int number = 1; ; number++)
        {
            TcpClient client = listener.AcceptTcpClient();
            byte[] greeting = Encoding.UTF8.GetBytes("connection " + number);
            new Thread(() => Serve(client, greeting)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(TcpClient client, byte[] greeting)
    {
        NetworkStream stream = client.GetStream();
        try
        {
            stream.Write(NetworkUtils.intToByteArray(4 + greeting.Length));
            stream.Write(new byte[4]); // Header length 0: no tokenid
            stream.Write(greeting);
            while (true)
            {
                byte[] length = NetworkUtils.readBytes(stream, 4);
                stream.Write(length);
                stream.Write(NetworkUtils.readBytes(stream, NetworkUtils.byteArrayToInt(length, 0)));
            }
        }
        catch (Exception)
        {
            client.Close();
        }
    }
}
