/*
 * Installs certificates into the current user's Windows certificate stores and checks for an
 * installed personal certificate by serial number. RegistP12 imports PKCS#12 data into the
 * personal store and returns the serial number, which HasMyCert can later look up through
 * GetMyCertCollection. RegistRootCer adds a certificate to the trusted root store. Both install
 * methods report failure through a null or false return plus errMsg, but only for the three
 * exception types they catch; other exceptions reach the caller.
 */
using System;
using System.Windows;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using jp.co.obronex.clientApp.foundation.logger;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    public class P12Util
    {
        public static string RegistP12(byte[] p12Data, string passwd, ref string errMsg)
        {
            Logger.Output.Info("start.");
            string serialNum = string.Empty;
            try
            {
                // UserKeySet and PersistKeySet keep the private key in the user's key container
                // after this process ends, so the stored certificate stays usable with its key.
                var cert = new X509Certificate2(p12Data, passwd, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);

                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();

                // On success the finally block still runs and logs this serial number. After a
                // caught failure it logs an empty one.
                serialNum = cert.SerialNumber;

                return serialNum;
            }
            catch (DirectoryNotFoundException ex)
            {
                errMsg = "[エラー11] 「個人」の証明書ストアが見つかりません。";
                Logger.Output.Error(errMsg, ex);
            }
            catch (IOException ex)
            {
                errMsg = "[エラー12] 証明書ファイルにアクセスできません。";
                Logger.Output.Error(errMsg, ex);
            }
            catch (NullReferenceException ex)
            {
                errMsg = "[エラー13] 内部エラー。取得するファイルは .p12 形式じゃないとダメです。";
                Logger.Output.Error(errMsg, ex);
            }
            finally
            {
                Logger.Output.Info("SerialNumber:" + serialNum);
                Logger.Output.Info("end.");
            }

            // Reached only after one of the catch blocks has set errMsg.
            return null;
        }

        public static bool RegistRootCer(byte[] cerData, ref string errMsg)
        {
            Logger.Output.Info("start.");
            try
            {
                var cert = new X509Certificate2(cerData);

                // Targets the current user's trusted root store, not the machine-wide one.
                var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();

                return true;
            }
            catch (DirectoryNotFoundException ex)
            {
                errMsg = "Error: The directory specified could not be found.";
                Logger.Output.Error(errMsg, ex);
            }
            catch (IOException ex)
            {
                errMsg = "Error: A file in the directory could not be accessed.";
                Logger.Output.Error(errMsg, ex);
            }
            catch (NullReferenceException ex)
            {
                errMsg = "File must be a .cer file. Program does not have access to that type of file.";
                Logger.Output.Error(errMsg, ex);
            }
            finally
            {
                Logger.Output.Info("end.");
            }

            return false;
        }

        public static bool HasMyCert(string serialNumber)
        {
            Logger.Output.Info("start.");
            if (string.IsNullOrEmpty(serialNumber))
            {
                Logger.Output.Info("end. 1");
                return false;
            }

            var certificates = GetMyCertCollection();
            if (certificates == null)
            {
                Logger.Output.Info("end. 2");
                return false;
            }

            foreach (var foundCert in certificates)
            {
                // The serial must match exactly as a string, in the format that
                // X509Certificate2.SerialNumber produces, which is the same value RegistP12
                // returns. The issuer only has to contain the given text.
                if (foundCert.Issuer.Contains("CN=obronex_2048bit_ca") && foundCert.SerialNumber == serialNumber)
                {
                    Logger.Output.Info("end.");
                    return true;
                }
            }

            Logger.Output.Info("end. 3");
            return false;
        }

        public static X509Certificate2Collection GetMyCertCollection()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // OpenExistingOnly without ReadWrite opens the store read-only and fails rather
                // than creating it. The resulting CryptographicException becomes a null return,
                // which HasMyCert treats as no certificate.
                store.Open(OpenFlags.OpenExistingOnly);
                return store.Certificates;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                //this directory does not already exist, do nothing
                return null;
            }
        }
    }
}
