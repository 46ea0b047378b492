/*
 * Reports the account the process runs under: the cached domain and user name, whether the current
 * Windows token holds the built-in Administrator role, and whether the current user belongs to the
 * local administrators group as read through the account management API. Errors inside either
 * check are logged and answered as false, so the type-string methods turn such an error into the
 * general or empty result.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using jp.co.obronex.clientApp.foundation.logger;

namespace jp.co.obronex.clientApp.common
{
    public class UserMng
    {
        /// <summary>
        /// Both values are read once, when the type is first used, and never refresh; a null or
        /// empty environment value becomes an empty string.
        /// </summary>
        public static readonly string Domain = GetDomain();
        public static readonly string Name = GetUserName();

        private const string TypeAdmin = "Administator";
        private const string TypeGeneral = "General";
        private const string TypeAdmins = "Administators";

        /// <summary>
        /// ユーザードメインの取得
        /// </summary>
        /// <returns>ユーザードメイン名</returns>
        private static string GetDomain()
        {
            if (string.IsNullOrEmpty(Environment.UserDomainName))
            {
                return string.Empty;
            }

            return Environment.UserDomainName;
        }

        /// <summary>
        /// ユーザー名の取得
        /// </summary>
        /// <returns>ユーザー名</returns>
        private static string GetUserName()
        {
            if (string.IsNullOrEmpty(Environment.UserName))
            {
                return string.Empty;
            }

            return Environment.UserName;
        }


        /// <summary>
        /// ローカルアカウント：管理者チェック
        /// </summary>
        /// <returns>True:管理者</returns>
        public static bool IsAdmin()
        {
            try
            {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                WindowsPrincipal wp = new WindowsPrincipal(wi);
                // Any exception while reading the identity is logged as fatal and treated as not
                // administrator.
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);

                return false;
            }
        }

        /// <summary>
        /// ローカルアカウント：一般ユーザーチェック
        /// </summary>
        /// <returns>True:一般ユーザー</returns>
        public static bool IsGeneral()
        {
            // Plain negation of IsAdmin, so an account whose check failed counts as a general
            // user.
            return ! IsAdmin();
        }

        /// <summary>
        /// ドメインアカウント：管理者チェック
        /// </summary>
        /// <returns>True:管理者アカウントのメンバー</returns>
        public static bool IsAdminMember()
        {
            // The machine context is created outside the try, so an exception from its constructor
            // is not caught here and reaches the caller; the context is disposed when the block
            // ends.
            using (PrincipalContext pc = new PrincipalContext(ContextType.Machine))
            {
                try
                {
                    // 現在のユーザ情報を取得
                    UserPrincipal user = UserPrincipal.Current;

                    // ローカル管理者のグループ情報を取得
                    GroupPrincipal targetGroup = GroupPrincipal.FindByIdentity(pc, "S-1-5-32-544");

                    // 現在のユーザが管理者のグループに所属するか確認
                    return user.IsMemberOf(targetGroup);
                }
                catch (Exception ex)
                {
                    // Logs the exception, then a block of guidance on reaching the directory
                    // server, before answering false.
                    Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                    Logger.Output.Info("----------");
                    Logger.Output.Info("※このログより前に出力されている実行環境ログを確認して、現在のWindowsアカウントがADアカウントであることを確認してから以下のメッセージを呼んでください。");
                    Logger.Output.Info("Active Directory の プリンシパルサーバー(ドメインコントローラー) に接続できず、現在のWindowsアカウントの資格情報が取得できませんでした。");
                    Logger.Output.Info("ネットワーク機器などの設定により ADサーバー との通信がブロックされている可能性があります。");
                    Logger.Output.Info("このトラブルを解決するには、Microsoftが公開している「Active Directory および Active Directory ドメイン サービスのポート要件」を確認します。");
                    Logger.Output.Info("https://learn.microsoft.com/en-us/previous-versions/windows/it-pro/windows-server-2008-R2-and-2008/dd772723(v=ws.10)?redirectedfrom=MSDN");
                    Logger.Output.Info("----------");

                    return false;
                }
            }
        }

        public static string getUserType()
        {
            // Based only on the token role check; IsAdminMember is not consulted.
            if (!IsAdmin())
            {
                return TypeGeneral;
            }
            return TypeAdmin;
        }

        public static string getAdminMemberType()
        {
            // An empty string covers both non-membership and a failed lookup, so callers cannot
            // tell the two apart.
            if (!IsAdminMember())
            {
                return string.Empty;
            }
            return TypeAdmins;
        }
    }
}
