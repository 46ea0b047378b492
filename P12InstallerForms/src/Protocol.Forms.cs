using System.Net.NetworkInformation;
using System.Windows.Forms;
using jp.co.obronex.clientApp.foundation.logger;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    /// <summary>
    /// The Windows Forms installer's start checks: the same two as the WPF Init(Window), with
    /// their messages in a MessageBox.
    /// </summary>
    public partial class Protocol
    {
        /// <summary>
        /// インターネットへのアクセスが可能かチェックし、MACアドレスを取得
        /// </summary>
        public bool Init()
        {
            // インターネットに接続されていないとき
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.Output.Info("false");
                MessageBox.Show("インターネットに接続してください。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            Logger.Output.Info("true");

            // The first interface listed gives the MAC address.
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                _macAddr = ni.GetPhysicalAddress().ToString();
                Logger.Output.Info("true");
                return true;
            }

            Logger.Output.Info("false");
            MessageBox.Show("MACアドレスが取得できません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
