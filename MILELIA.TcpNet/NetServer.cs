using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace MILELIA.TcpNet
{
    public delegate void NetServerConnectHandler(object sender,ClientEventArgs e);

    /// <summary>
    /// MILELIA.TcpNet命名空间下的TCP服务端类
    /// </summary>
    /// <remarks>这个类负责启动一个TCP服务，并当有客户端连接的时候调用指定的代码响应客户端的连接
    /// 你可能希望获取当前网卡的IP地址，你可以使用XJ.TcpNet.NetServer的类方法GetLocalIP函数
    /// </remarks>
    /// <example>
    /// <code>
    /// using System;
    /// using System.Collections.Generic;
    /// using System.Text;
    /// using MILELIA.TcpNet;
    /// 
    /// namespace example
    /// {
    ///     class Program
    ///     {
    ///         static void Main(string[] args)
    ///         {
    ///             //托管一个服务器，端口3333
    ///             NetServer srv = new NetServer(3333);
    ///             //当有客户端连接进来时，做什么事情
    ///             srv.OnConnect += delegate(object sender, ClientEventArgs e)
    ///             {
    ///                 System.Console.Write("来自【{0}】的连接。\n", e.Client.IP);
    ///                 //连接进来后，开始接收客户端，并当客户端发送文字时做运算
    ///                 e.Client.OnReceiveText += delegate(object sub_sender, ReceiveTextEventArgs sub_e)
    ///                 {
    ///                     //将数据做DES运算
    ///                     string content = sub_e.Text;
    ///                     try
    ///                     {
    ///                         string ret=MILELIA.Criptography.DES.Encode(content);
    ///                         System.Console.Write("来自【{0}】的数据：{1}\n", sub_e.Client.IP, content);
    ///                         if (!sub_e.Client.Send(ret))
    ///                         {
    ///                             System.Console.Write("向【{0}】返送数据时出错！！\n", sub_e.Client.IP);
    ///                         };
    ///                     }
    ///                     catch(Exception ex)
    ///                     {
    ///                         Console.ForegroundColor = ConsoleColor.Red;
    ///                         Console.Write(ex.ToString());
    ///                         Console.ResetColor();
    ///                         
    ///                     }
    ///                     
    ///                 };
    ///                 e.Client.StartReceive();
    ///             };
    ///             if (srv.Start())
    ///             {
    ///                 Console.Write("服务器启动成功\n");
    ///                 Console.Write("请在另一台用电脑通过telnet工具输入以下指令测试：\n");
    ///                 Console.Write("telnet {0} {1}\n", NetServer.GetLocalIP(), 3333);
    ///             }
    ///             else
    ///             {
    ///  Console.ForegroundColor = ConsoleColor.Red;
    ///                 Console.Write("服务器启动失败！请重试！");
    ///  Console.ResetColor();
    ///            
    ///             }
    ///         }
    ///     }
    /// }
    /// </code>
    /// </example>
    public class NetServer
    {
        /// <summary>
        /// 当出现有新客户端连接到服务器时触发
        /// </summary>
        public event NetServerConnectHandler OnConnect;

        #region 构造函数和支撑对象
        /// <summary>
        /// 底层的监听器对象
        /// </summary>
        protected TcpListener listener;

        /// <summary>
        /// 线程对象，用于开启异步监听操作
        /// </summary>
        protected Thread thread;


        /// <summary>
        /// 获取本机正在使用的IP地址
        /// </summary>
        /// <returns>本机正在使用的IP地址</returns>
        /// <remarks>该方法无需对象直接调用（类静态方法）。</remarks>
        public static IPAddress GetLocalIP()
        {
            //优先取IPv4地址，没有时才取第一个地址
            IPAddress[] list = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            return Array.Find(list, ip => ip.AddressFamily == AddressFamily.InterNetwork) ?? list[0];
        }


        /// <summary>
        /// 创建一个网络监听服务器
        /// </summary>
        /// <param name="port">监听端口号</param>
        public NetServer(int port)
        {
            IPAddress ip = GetLocalIP();
            IPEndPoint ep = new IPEndPoint(ip, port);
            this.listener = new TcpListener(ep);
        }
        #endregion


        #region 私有函数

        /// <summary>
        /// 尝试关闭线程对象
        /// </summary>
        private void StopThread()
        {
            if (this.thread != null && this.thread.IsAlive)
            {
                try
                {
                    this.thread.Abort();
                }
                catch (Exception ex)
                {
                    //do nothing
                }
            }
        }
        
        #endregion

        #region 监听控制

        /// <summary>
        /// 开始监听
        /// </summary>
        /// <returns>是否执行成功</returns>
        public bool Start()
        {
            bool ret;
            try
            {
                listener.Start();
                this.StopThread();
                thread = new Thread(delegate()
                    {
                        Thread.CurrentThread.IsBackground = true;
                        while (true)
                        {
                            TcpClient recv = listener.AcceptTcpClient();
                            NetClient cl = new NetClient(recv);
                            if (OnConnect != null)
                            {
                                OnConnect(this, new ClientEventArgs(cl));
                            }
                        }
                    });
                thread.Start();
                ret = true;
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// 关闭监听
        /// </summary>
        public void Close()
        {
            this.StopThread();
            if (listener != null)
            {
                try
                {
                    listener.Stop();
                }
                catch
                {
                    //do nothing
                }
            }
        }
        #endregion

    }
}
