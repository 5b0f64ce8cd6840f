using System.Net;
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
        Assert.Equal(NetServer.GetLocalIP().ToString(), accepted.IP);
        server.Close();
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
        Assert.False(client.Send(""));
        Assert.True(client.Send("你好"));
        Assert.True(Ui.Until(() => received != null));
        Assert.Equal("你好!", received);
        Assert.Equal(NetServer.GetLocalIP().ToString(), client.IP);
        client.Close();
        server.Close();
    }
}
