/*
 * Wraps a TcpClient for exchanging UTF-8 text, either one it creates for an outgoing Connect or
 * one handed in already connected. StartReceive runs a background thread that reads each batch of
 * bytes, decodes it and raises OnReceiveText on that thread, while Send writes on the caller's
 * thread. A connection must exist before StartReceive or Send, and handlers should be attached
 * first, since a batch arriving with no handler is decoded and discarded. Failures in connecting,
 * sending or receiving all end in Close, which stops the receive thread and closes the stream and
 * client.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Net;

namespace MILELIA.TcpNet
{
    /// <summary>
    /// 当客户端已读取完一段文本时出发的委托
    /// </summary>
    /// <param name="sender">NetClient类型</param>
    /// <param name="e">包含上下文的事件参数</param>
    public delegate void ClientReceiveTextHandler(object sender, ReceiveTextEventArgs e);

    /// <summary>
    /// MILELIA.TcpNet命名空间下的一个类：网络客户端类
    /// </summary>
    /// <remarks>一旦客户端连接到服务器，你就可以使用这个类。如果你需要服务器，请参阅XJ.TcpNet.NetServer类。
    /// 在特定的公共类中可以获得本地IP地址
    /// </remarks>
    /// <example>
    /// <code>
    /// using System;
    /// using System.Collections.Generic;
    /// using System.Text;
    /// using MILELIA.TcpNet;
    ///
    /// namespace Example
    /// {
    ///     class Program
    ///     {
    ///         static void Main(string[] args)
    ///         {
    ///             //连接到本地服务器实例
    ///             NetClient cl = new NetClient();
    ///             cl.Connect(NetServer.GetLocalIP(), 3333);
    ///             
    ///             //开始接收来自客户端的数据
    ///             cl.StartReceive();
    ///         }
    ///     }
    /// }
    /// </code>
    /// </example>
    public class NetClient
    {
        /// <summary>
        /// 当客户端接收到一段完整文本时触发
        /// </summary>
        public event ClientReceiveTextHandler OnReceiveText;

        /// <summary>
        /// 网络客户端对象
        /// </summary>
        protected TcpClient client;

        /// <summary>
        /// 线程对象
        /// </summary>
        protected Thread thread;


        /// <summary>
        /// 初始化一个不基于已存在连接的NetClient类实例
        /// </summary>
        public NetClient()
        {
            // Fresh unconnected client; a Connect overload must succeed before Send or
            // StartReceive can use its stream.
            client = new TcpClient();
        }

        /// <summary>
        /// 初始化一个基于已存在连接的NetClient类实例
        /// </summary>
        /// <param name="client">连接对象</param>
        /// <remarks>由服务器生成一个对象时使用</remarks>
        public NetClient(TcpClient client)
        {
            // The passed client is expected to be connected already, as when NetServer hands over
            // an accepted connection.
            this.client = client;
        }

        #region  私有方法
        /// <summary>
        /// 尝试关闭线程对象（接收线程自己调用Close时不中止自己，以便连接能被关闭）
        /// </summary>
        private void StopThread()
        {
            // The current-thread check lets the receive thread call Close without aborting itself
            // before the connection is closed.
            if (thread != null && thread.IsAlive && thread != Thread.CurrentThread)
            {
                try
                {
                    // Any exception from Abort is ignored, so Close still goes on to close the
                    // connection.
                    thread.Abort();
                }
                catch (Exception ex)
                {
                    //do nothing
                }
            }
        }
        #endregion

        #region 属性
        /// <summary>
        /// 客户端IP
        /// </summary>
        public string IP
        {
            get
            {
                // Reports the remote peer's address, not the local one, and relies on the socket
                // being connected with an IP endpoint.
                return ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            }
        }

        /// <summary>
        /// 关闭客户端连接
        /// </summary>
        public void Close()
        {
            StopThread();
            if (client != null)
            {
                try
                {
                    // GetStream throws when the client isn't connected, hence the Connected check;
                    // other errors while closing are swallowed, so a repeated Close doesn't throw.
                    if (client.Connected) client.GetStream().Close();
                    client.Close();
                }
                catch
                {
                    //do nothing
                }
            }
        }
        #endregion

        #region 连接相关
        /// <summary>
        /// 连接到指定服务器
        /// </summary>
        /// <param name="ep">指定的服务器终结点</param>
        /// <returns>是否连接成功</returns>
        public bool Connect(IPEndPoint ep)
        {
            try
            {
                client.Connect(ep);
                return true;
            }
            catch (Exception ex)
            {
                // A failed connect closes the underlying client and reports false instead of
                // throwing.
                Close();
                return false;
            }
        }

        /// <summary>
        /// 使用IP地址和一个端口号连接到指定的服务器
        /// </summary>
        /// <param name="ip">服务器IP</param>
        /// <param name="port">端口号</param>
        /// <returns>是否连接成功</returns>
        public bool Connect(IPAddress ip, int port)
        {
            IPEndPoint ep = new IPEndPoint(ip, port);
            return Connect(ep);
        }

        /// <summary>
        /// 使用IP地址和一个端口号连接到指定的服务器
        /// </summary>
        /// <param name="host">服务器IP地址</param>
        /// <param name="port">端口号</param>
        /// <returns>是否连接成功</returns>
        public bool Connect(string host, int port)
        {
            // Parse accepts only IP literals and throws FormatException for a host name, outside
            // Connect's try, so that exception reaches the caller.
            return Connect(IPAddress.Parse(host), port);
        }
        #endregion

        #region 数据收发


        /// <summary>
        /// 开始接收来自客户端的数据
        /// </summary>
        /// <remarks>调用这个方法后，会开启另一个线程专门读取来自客户端的数据，主线程不受影响</remarks>
        public void StartReceive()
        {
            // Any earlier receive thread is stopped first, so only one thread reads the stream.
            this.StopThread();
            Encoding utf8 = Encoding.UTF8;
            //解码器保留跨两次读取被截断的多字节字符
            Decoder decoder = utf8.GetDecoder();
            // Bytes requested per Read; a larger batch is gathered over several passes of the
            // inner loop.
            int len = 4096;
            thread = new Thread(delegate()
            {
                Thread.CurrentThread.IsBackground = true;
                while (true)
                {
                    try
                    {
                        // A new buffer per batch, so each event carries only bytes read since the
                        // previous one.
                        MemoryStream ms = new MemoryStream();
                        NetworkStream recv = client.GetStream();
                        int read = 0;
                        while (true)
                        {
                            byte[] data = new byte[len];
                            // Read blocks until at least one byte arrives and returns 0 once the
                            // remote side has closed.
                            read = recv.Read(data, 0, len);
                            if (read > 0)
                            {
                                ms.Write(data, 0, read);
                            }
                            // A batch ends as soon as nothing more is waiting, so one sent message
                            // may arrive split over several events, or several messages joined in
                            // one.
                            if (!recv.DataAvailable)
                            {
                                break;
                            }

                        }
                        // An empty batch only follows a first Read of 0, meaning the peer closed,
                        // so the connection is closed and the thread ends.
                        if (ms.Length > 0)
                        {
                            //将缓冲区内容解码
                            byte[] bytes = ms.ToArray();
                            // The shared decoder holds back a split character: if a batch ends
                            // with two bytes of a three-byte character, they yield no chars now
                            // and are completed by the next batch.
                            char[] chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length)];
                            string text = new string(chars, 0, decoder.GetChars(bytes, 0, bytes.Length, chars, 0));
                            // Text is empty when the batch held only part of a character; no event
                            // is raised then.
                            if (text.Length > 0 && this.OnReceiveText != null)
                            {
                                this.OnReceiveText(this, new ReceiveTextEventArgs(this,text));
                            }
                        }
                        else
                        {
                            this.Close();
                            break;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any read, decode or handler exception closes the connection and ends the
                        // thread.
                        this.Close();
                        break;
                    }
                }
            });
            thread.Start();
        }

        /// <summary>
        /// 发送文本
        /// </summary>
        /// <param name="text">要发送的内容</param>
        /// <returns>是否发送成功</returns>
        public bool Send(string text)
        {
            // Null or empty text sends nothing and returns false, but leaves the connection open.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            else
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                try
                {
                    // Writes the bare UTF-8 bytes with no length prefix or delimiter.
                    client.GetStream().Write(data, 0, data.Length);
                    return true;
                }
                catch
                {
                    // A failed write closes the connection and, unless called from the receive
                    // thread, stops that thread.
                    Close();
                    return false;
                }
            }
        }
        #endregion
    }
}
