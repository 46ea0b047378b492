/*
 * Puts certificate data into the current user's certificate stores and reads those stores back.
 * RegistP12 loads password-protected PKCS#12 bytes into the Personal store and returns the
 * certificate's serial number. RegistRootCer adds a certificate to the user's trusted root store.
 * HasMyCert takes a serial, such as one returned by RegistP12, and searches the Personal store
 * through GetMyCertCollection. IsAdministrator reports whether the current Windows identity is in
 * the built-in Administrators role. Failures are logged; RegistP12 hands its message back through
 * errMsg, while RegistRootCer shows a message box.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Security.Principal;
using jp.co.obronex.clientApp.foundation.logger;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    public class P12Util
    {
        /// <summary>
        /// クライアント証明書を、証明書ストアに登録する
        /// </summary>
        /// <param name="p12Data">Data byte[] of the client certificate file ( .p12 ) </param>
        /// <param name="passwd">パスワード</param>
        /// <returns></returns>
        public static string RegistP12(byte[] p12Data, string passwd,  ref string errMsg)
        {
            string serialNumber = string.Empty;

            try
            {
                // UserKeySet places the private key under the current user, and PersistKeySet
                // keeps it after this object is released, so the stored certificate keeps its key.
                // A wrong password or unreadable data raises CryptographicException, which none of
                // the catches below handle, so it reaches the caller.
                X509Certificate2 x509 = new X509Certificate2(p12Data, passwd, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);

                // 証明書ストアを開く
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // ReadWrite is required for the Add call that follows.
                store.Open(OpenFlags.ReadWrite);

                // すでに証明書ストアに登録されている場合、Addしてもエラーにならない
                store.Add(x509);

                // 証明書ストアを閉じる
                store.Close();

                // 結果を戻り値にセット
                serialNumber = x509.SerialNumber;
            }

            catch (System.IO.DirectoryNotFoundException e)
            {
                // errMsg is assigned only on these failure paths, so after a success the caller's
                // value is unchanged; a null return, unlike a serial string, marks failure.
                errMsg = "[エラー11] 「個人」の証明書ストアが見つかりません。";
                Logger.Output.Error(errMsg, e);
                return null;
            }

            catch (System.IO.IOException e)
            {
                // DirectoryNotFoundException derives from IOException, so its catch must come
                // first to be reachable.
                errMsg = "[エラー12] 証明書ファイルにアクセスできません。";
                Logger.Output.Error(errMsg, e);
                return null;
            }

            // .cer ファイル等、証明書インストールインポーターでサポートしていないファイル
            catch (NullReferenceException e)
            {
                errMsg = "[エラー13] 内部エラー。取得するファイルは .p12 形式じゃないとダメです。";
                Logger.Output.Error(errMsg, e);
                return null;
            }


            // 結果を返す
            return serialNumber;
        }


        /// <summary>
        /// ルート証明書登録
        /// </summary>
        /// <param name="cerData">Data byte[] of the root certificate file ( .cer ) </param>
        /// <returns></returns>
        public static bool RegistRootCer(byte[] cerData)
        {
            try
            {
                // No password is taken, so this path suits plain certificate data rather than
                // PKCS#12 containing a key.
                X509Certificate2 x509 = new X509Certificate2(cerData);

                // 証明書ストアを開く
                X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                // すでに証明書ストアに登録されている場合、Addしてもエラーにならない
                store.Add(x509);

                // 証明書ストアを閉じる
                store.Close();

                // Reached only after Add and Close both complete without an exception.
                return true;
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                // Unlike RegistP12, the user is told directly, and the caller only sees false.
                string errMessage = "Error: The directory specified could not be found.";
                Logger.Output.Error(errMessage, e);
                MessageBox.Show(errMessage, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (System.IO.IOException e)
            {
                string errMessage = "Error: A file in the directory could not be accessed.";
                Logger.Output.Error(errMessage, e);
                MessageBox.Show(errMessage, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (NullReferenceException e)
            {
                string errMessage = "File must be a .cer file. Program does not have access to that type of file.";
                Logger.Output.Error(errMessage, e);
                MessageBox.Show(errMessage, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Reached only after one of the three handled exceptions.
            return false;
        }


        /// <summary>
        /// 指定したシリアル番号のクライアント証明書が存在しているか？
        /// </summary>
        /// <param name="serialNumber">Serial number of the client certificate</param>
        /// <returns>true if it has, otherwise false</returns>
        public static bool HasMyCert( string serialNumber )
        {
            // A null from a failed RegistP12 ends here as false without opening any store.
            if ( string.IsNullOrEmpty( serialNumber ) )
            {
                return false;
            }

            X509Certificate2Collection certCol = GetMyCertCollection();

            // Null means the Personal store could not be opened.
            if ( certCol == null )
            {
                return false;
            }

            foreach ( X509Certificate2 cert in certCol )
            {
                // Both conditions must hold: the issuer name contains the fixed CA name, and the
                // serial is equal under an exact, case-sensitive string comparison.
                if ( cert.Issuer.Contains( "CN=obronex_2048bit_ca" ) && cert.SerialNumber == serialNumber )
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// 登録されている個人用の証明書のコレクションを取得する
        /// </summary>
        /// <returns></returns>
        public static X509Certificate2Collection GetMyCertCollection()
        {
            // X.509証明書ストアを得る
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                // OpenExistingOnly opens the store without creating it if it is absent.
                store.Open(OpenFlags.OpenExistingOnly);

                return store.Certificates;
            }
            // 証明書が1件も登録されていない場合
            catch (System.Security.Cryptography.CryptographicException)
            {
                // HasMyCert treats this null as no matching certificate.
                return null;
            }
        }


        //--------------------------------------------------------------------------------
        // 管理者で実行されているか？
        //--------------------------------------------------------------------------------
        public static bool IsAdministrator()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);

            // In a process that is not elevated under UAC, this usually reports false even for a
            // member of Administrators.
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

    }
}
