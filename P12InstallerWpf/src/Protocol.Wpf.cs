/*
 * Checks at WPF start-up that a network is available, then reads a MAC address into the _macAddr
 * field that the partial class Protocol shares. Init runs the two checks in order and stops at the
 * first that fails, so the MAC step runs only when a network is present. Each check logs "true" or
 * "false". On failure it also shows an error through MessageForm, modal to the given window.
 */
using jp.co.obronex.clientApp.foundation.logger;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    /// <summary>
    /// The WPF installer's start checks, which report through MessageForm.
    /// </summary>
    public partial class Protocol
    {
        /// <summary>
        /// インターネットへのアクセスが可能かチェックし、MACアドレスを取得
        /// </summary>
        public bool Init(Window window)
        {
            //MacアドレスをNICから取得
            // インターネット未接続かつmacアドレス取得未成の場合はエラー終了
            if (!this._ChkInetConnect(window))
            {
                return false;
            }

            // This check runs only once connectivity has passed, so at most one error dialog
            // appears.
            if (!this._InitMacAddr(window))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// インターネットへのアクセスが可能かチェック
        /// </summary>
        private bool _ChkInetConnect(Window window)
        {
            // インターネットに接続されていないとき
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.Output.Info("false");
                MessageForm.ShowDialog(window,
                    MessageForm.TITLE_E,
                    "インターネットに接続してください。",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return false;
            }
            Logger.Output.Info("true");
            return true;
        }


        /// <summary>
        /// macアドレスを取得
        /// 取得できない場合はエラーメッセージを表示
        /// </summary>
        private bool _InitMacAddr(Window window)
        {
            //NetworkInterfaceで全てのNICを取得
            NetworkInterface[] niArray = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in niArray)
            {
                // Takes the first interface listed, whatever its type or state, and returns at
                // once. GetPhysicalAddress().ToString() gives the bytes as hex digits with no
                // separators.
                _macAddr = ni.GetPhysicalAddress().ToString();
                Logger.Output.Info("true");
                return true;
            }

            // Reached only when GetAllNetworkInterfaces lists no interface at all.
            Logger.Output.Info("false");
            MessageForm.ShowDialog(window,
                    MessageForm.TITLE_E,
                    "MACアドレスが取得できません。",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            return false;
        }
    }
}
