/*
 * Runs Protocol and P12Util against the local HTTPS server that the StandIn fixture starts,
 * reached through its proxy port on 127.0.0.1. Because the test key fails the checksum, the server
 * answers GetP12 with the record "0,1\n", which GetFileData turns into error 03. The same GetP12
 * call also gives the Protocol the password that GetPasswd returns. Issued.Record encodes
 * certificates with that password into records. GetFileData decodes one record per call, moving a
 * shared offset, before P12Util registers the certificates in Mono's stores.
 */
using System.Security.Cryptography;
using jp.co.obronex.clientApp.presentation.p12Installer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The install chain behind the key check (btnInstExec_Click's calls, in its order) against
    /// the stand-in servers; it starts behind the check, since no key that passes may be made.
    /// </summary>
    public class ProtocolTests : IClassFixture<StandIn>
    {
        /// <summary>Five parts of the key alphabet whose checksum fails.</summary>
        const string KEY = "AAAAAAAAAAAAAAAAAAAAAAAAA";
        /// <summary>
        /// xUnit makes one StandIn for the whole class and disposes it afterwards, so every test
        /// here shares one server process and port.
        /// </summary>
        readonly StandIn _standIn;

        public ProtocolTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// User and password default to empty, which means no proxy credentials.
        /// </summary>
        Protocol ViaProxy(int port, string user = "", string passwd = "")
        {
            var p = new Protocol();
            Assert.True(p.SetProxyInfo("127.0.0.1", port.ToString(), user, passwd));
            return p;
        }

        /// <summary>A Protocol after GetP12 through the stand-in: its password is this call's.</summary>
        Protocol Fetched()
        {
            var p = ViaProxy(_standIn.Port);
            string errMsg = string.Empty;
            // Asserted here so that a failed connection shows up in Fetched, not later in the
            // test.
            Assert.Equal("0,1\n", p.GetP12(KEY, ref errMsg, false));
            return p;
        }

        [Fact]
        public void TheIssuingServerRefusesTheKeyThroughTheProxy()
        {
            Assert.False(MyEncode.ChkLicenseString(KEY));
            var p = ViaProxy(_standIn.Port);
            string errMsg = string.Empty;
            string p12 = p.GetP12(KEY, ref errMsg, false);
            // The refusal is not a transport error: errMsg stays empty, and the refusal is only
            // reported when the record is read.
            Assert.Equal(string.Empty, errMsg);
            Assert.Equal("0,1\n", p12);

            int offset = 0;
            // Code 1 in the record gives null and error 03.
            Assert.Null(p.GetFileData(p12, ref offset, ref errMsg));
            Assert.Equal("[エラー03] インストールキーが間違っています。", errMsg);
        }

        [Fact]
        public void ProxyAuthRetriesOnceWithTheCredentialsAndAsksForThemWhenOneIsMissing()
        {
            // A second server process on its own port that asks for Basic auth; it is killed when
            // disposed.
            using (var proxy = StandIn.WithProxyAuth("user", "secret"))
            {
                string errMsg = string.Empty;
                // With both user and password, GetP12 gets the record after one retry with
                // credentials.
                Assert.Equal("0,1\n", ViaProxy(proxy.Port, "user", "secret").GetP12(KEY, ref errMsg, false));
                Assert.Equal(string.Empty, errMsg);

                foreach (var credentials in new[] { new[] { "user", "" }, new[] { "", "secret" } })
                {
                    errMsg = string.Empty;
                    // With either credential missing there is no retry: GetP12 returns empty and
                    // the error 01 message about proxy authentication.
                    Assert.Equal(string.Empty, ViaProxy(proxy.Port, credentials[0], credentials[1]).GetP12(KEY, ref errMsg, false));
                    Assert.Equal("[エラー01] プロキシ・サーバへの接続には認証が必要です。ユーザとパスワードを正しく設定してください。", errMsg);
                }
            }
        }

        [Fact]
        public void APacUrlSetsTheProxyAndAnUnreachableOneGivesFalse()
        {
            var p = new Protocol();
            Assert.True(p.SetAutoProxyInfo("http://127.0.0.1:" + _standIn.Port + "/proxy.pac"));
            Assert.Equal("127.0.0.1", p.GetProxyAddr());
            // The PAC file at that URL names the same server as the proxy.
            Assert.Equal(_standIn.Port, p.GetProxyPort());

            // Where the PAC fetch fails, SetAutoProxyInfo returns false instead of throwing.
            Assert.False(new Protocol().SetAutoProxyInfo("http://127.0.0.1:1/proxy.pac"));
        }

        [Fact]
        public void WithoutProxyAndRouteGetP12GivesNothingAndError01()
        {
            var p = new Protocol();
            // An empty address and port are refused, and with no route to the issuing server
            // GetP12 returns empty with the SSL error 01.
            Assert.False(p.SetProxyInfo("", ""));
            string errMsg = string.Empty;
            Assert.Equal(string.Empty, p.GetP12(KEY, ref errMsg, false));
            Assert.Equal("[エラー01] ライセンス発行サーバにSSL接続できません。", errMsg);
        }

        [Fact]
        public void GetFileDataReadsPositiveRecordsInOrderThroughTheSharedOffset()
        {
            var p = Fetched();
            // Five bytes is not a multiple of three, so Record pads the last group with zeros and
            // the size field trims them off again.
            byte[] first = { 1, 2, 3, 4, 5 }, second = { 250, 0, 7 };
            string msg = Issued.Record(first, p.GetPasswd()) + Issued.Record(second, p.GetPasswd());
            int offset = 0;
            string errMsg = string.Empty;
            // Each call reads one "size,data\n" record and moves offset past it, so the second
            // call reads the second record.
            Assert.Equal(first, p.GetFileData(msg, ref offset, ref errMsg));
            Assert.Equal(second, p.GetFileData(msg, ref offset, ref errMsg));
            Assert.Equal(string.Empty, errMsg);
        }

        /// <summary>
        /// The "0," rows map status codes to messages, "0,3,0123" carries a serial that this PC
        /// does not hold, and the last three rows are malformed: no comma, a size that is not a
        /// number, and no final newline.
        /// </summary>
        [Theory]
        [InlineData("0,2\n", "[エラー00] インストールキーがアクティベートされていません。")]
        [InlineData("0,3,0123\n", "[エラー04] このインストールキーは、他のPCにインストール済みです。")]
        [InlineData("0,4\n", "[エラー05] 内部エラー：鍵ファイルが見つかりません。")]
        [InlineData("-1,9\n", "[エラー06] その他のエラー。")]
        [InlineData("0,x\n", "[エラー07] その他のエラー。")]
        [InlineData("12\n", "[エラー10-3] 通信エラー。p12証明書が取得できません。")]
        [InlineData("x,AB\n", "[エラー10-4] 通信エラー。p12証明書が取得できません。")]
        [InlineData("4,AB", "[エラー10-5] 通信エラー。p12証明書が取得できません。")]
        public void GetFileDataTurnsCodesAndBrokenRecordsIntoMessages(string msg, string message)
        {
            int offset = 0;
            string errMsg = string.Empty;
            Assert.Null(new Protocol().GetFileData(msg, ref offset, ref errMsg));
            // StartsWith, because the message can carry more text after this.
            Assert.StartsWith(message, errMsg);
        }

        [Fact]
        public void IssuedRecordsAreRegisteredAndTheConnectionCheckSeesTheSerial()
        {
            var p = Fetched();
            string pw = p.GetPasswd();
            // Encrypted with the Protocol's own password, so RegistP12 can open it with pw.
            byte[] p12 = Issued.P12(pw);
            string msg = Issued.Record(p12, pw) + Issued.Record(Issued.Root, pw);
            int offset = 0;
            string errMsg = string.Empty;

            // The first record is the client certificate and the second is the root, read in that
            // order through the shared offset; RegistP12 returns the new certificate's serial.
            string serial = P12Util.RegistP12(p.GetFileData(msg, ref offset, ref errMsg), pw, ref errMsg);
            Assert.NotNull(serial);
            Assert.True(P12Util.RegistRootCer(p.GetFileData(msg, ref offset, ref errMsg)));
            Assert.True(P12Util.HasMyCert(serial));
            Assert.False(P12Util.HasMyCert("0123"));

            offset = 0;
            // The same code 3 with a serial that is now registered gives the other error 04
            // message.
            Assert.Null(p.GetFileData("0,3," + serial + "\n", ref offset, ref errMsg));
            Assert.Equal("[エラー04] このインストールキーの証明書は、既にこのPCにインストールされています。", errMsg);

            // ConnSslToObronex needs the client's private key in Mono's personal store. Once
            // ArrangeKey puts it there, the check accepts the registered serial and refuses an
            // unknown one.
            Issued.ArrangeKey(p12, pw);
            Assert.True(p.ConnSslToObronex(serial, false));
            Assert.False(p.ConnSslToObronex("0123", false));
        }

        [Fact]
        public void AWrongPasswordAndDataThatIsNoCertificateReachTheCaller()
        {
            string errMsg = string.Empty;
            // A PKCS#12 made with "right" and opened with "wrong".
            Assert.ThrowsAny<CryptographicException>(() => P12Util.RegistP12(Issued.P12("right"), "wrong", ref errMsg));
            Assert.ThrowsAny<CryptographicException>(() => P12Util.RegistRootCer(new byte[] { 1, 2, 3 }));
        }
    }
}
