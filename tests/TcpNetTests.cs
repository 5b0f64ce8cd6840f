/*
 * Tests NetServer and NetClient over loopback ports 3333 to 3335: connection events, text round
 * trips, how received bytes become text, and socket release. The third fact uses a bare
 * TcpListener as the peer so it controls exactly which bytes arrive and when.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MILELIA.TcpNet;
using Xunit;

public class TcpNetTests
{
    [Fact]
    public void ServerRaisesOnConnectAndStopsOnClose()
    {
        var server = new NetServer(3333);
        NetClient accepted = null;
        server.OnConnect += (sender, e) => accepted = e.Client;
        Assert.True(server.Start());
        Assert.True(new NetClient().Connect(new IPEndPoint(NetServer.GetLocalIP(), 3333)));
        Assert.True(Ui.Until(() => accepted != null));
        // The accepted client's IP is the address it connected from, here the local IP.
        Assert.Equal(NetServer.GetLocalIP().ToString(), accepted.IP);
        server.Close();
        // After Close the port no longer accepts, so Connect returns false.
        Assert.False(new NetClient().Connect(NetServer.GetLocalIP(), 3333));
    }

    [Fact]
    public void ClientSendsAndReceivesText()
    {
        var server = new NetServer(3334);
        server.OnConnect += (sender, e) =>
        {
            e.Client.OnReceiveText += (s, r) => r.Client.Send(r.Text + "!");
            e.Client.StartReceive();
        };
        server.Start();
        var client = new NetClient();
        string received = null;
        client.OnReceiveText += (s, r) => received = r.Text;
        Assert.True(client.Connect(NetServer.GetLocalIP().ToString(), 3334));
        client.StartReceive();
        // Sending an empty string returns false.
        Assert.False(client.Send(""));
        Assert.True(client.Send("你好"));
        Assert.True(Ui.Until(() => received != null));
        Assert.Equal("你好!", received);
        Assert.Equal(NetServer.GetLocalIP().ToString(), client.IP);
        client.Close();
        server.Close();
    }

    /// <summary>
    /// Exposes the protected client field so the test can inspect the TcpClient after a failed
    /// Connect.
    /// </summary>
    class ProbeClient : NetClient
    {
        public TcpClient Tcp { get { return client; } }
    }

    [Fact]
    public void ClientKeepsCharactersWholeAndReleasesItsSocket()
    {
        var listener = new TcpListener(IPAddress.Loopback, 3335);
        listener.Start();
        var client = new NetClient();
        var texts = new List<string>();
        client.OnReceiveText += (s, r) => texts.Add(r.Text);
        Assert.True(client.Connect(IPAddress.Loopback, 3335));
        var peer = listener.AcceptTcpClient();
        var stream = peer.GetStream();
        // Stopping the listener leaves the already accepted peer open.
        listener.Stop();
        client.StartReceive();
        stream.Write(Encoding.ASCII.GetBytes(new string('a', 4096)), 0, 4096);
        Assert.True(Ui.Until(() => texts.Count == 1));
        // 中 arrives as two bytes, then its last byte 300 ms later; a single event with the whole
        // character shows the client holds an incomplete sequence until the rest comes.
        stream.Write(new byte[] { 0xE4, 0xB8 }, 0, 2);
        Thread.Sleep(300);
        stream.Write(new byte[] { 0xAD }, 0, 1);
        Assert.True(Ui.Until(() => texts.Count == 2));
        Assert.Equal("中", texts[1]);
        // Once the peer stops sending the client must close its side, so the peer's read returns
        // 0; the 5-second timeout keeps a hang from stalling the test.
        peer.Client.Shutdown(SocketShutdown.Send);
        stream.ReadTimeout = 5000;
        Assert.Equal(0, stream.Read(new byte[1], 0, 1));
        var failed = new ProbeClient();
        Assert.False(failed.Connect("127.0.0.1", 1));
        // A failed Connect must leave no socket in its TcpClient.
        Assert.Null(failed.Tcp.Client);
    }
}
