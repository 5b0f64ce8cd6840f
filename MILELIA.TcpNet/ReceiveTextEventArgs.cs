/*
 * Event arguments carrying the receiving NetClient and the text decoded from one received batch,
 * as raised by OnReceiveText.
 */
namespace MILELIA.TcpNet
{
    public class ReceiveTextEventArgs:ClientEventArgs
    {
        private string text;

        public ReceiveTextEventArgs(NetClient client, string text):base(client)
        {
            this.text = text;
        }

        public string Text
        {
            get
            {
                return text;
            }
        }
    }
}
