using System;

namespace MILELIA.TcpNet
{
    /// <summary>
    /// Client对象的事件参数
    /// </summary>
    public class ClientEventArgs : EventArgs
    {
        /// <summary>
        /// 关联的Client对象
        /// </summary>
        private NetClient client;

        /// <summary>
        /// 创建一个Client对象的事件参数
        /// </summary>
        /// <param name="client">关联的Client对象</param>
        public ClientEventArgs(NetClient client)
        {
            // The client is stored as given with no null check, so a null passed here comes back
            // from Client as null.
            this.client = client; 
        }
        
        /// <summary>
        /// 关联的Client对象
        /// </summary>
        public NetClient Client
        {
            // Read-only, so the client stays fixed for the life of the event arguments.
            get
            {
                return client;
            }
        }
    }
}
