using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// UDPStateクラス。
    /// ブロードキャストの情報を格納するクラスです
    /// </summary>
    internal class UDPState
    {
        /// <summary>
        /// エンドポイント変数です。
        /// </summary>
        public IPEndPoint e;
        
        /// <summary>
        /// UDPユーザ変数です。
        /// </summary>
        public UdpClient u;
    }
}
