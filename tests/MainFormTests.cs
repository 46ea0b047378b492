/*
 * Drives the installer's MainForm through its private controls, which C reads by field name
 * through reflection. The tests check which steps show as the install key is typed, how proxy
 * settings come from the registry, the .NET release check and the buttons. Each test calls Start,
 * which closes any earlier form, writes a .NET release and shows a fresh form, so registry values
 * written before Start are the ones the new form finds. Dispose closes the form and resets
 * Internet Settings for the next test. Application.DoEvents after each change lets queued form
 * events run before the asserts.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using jp.co.obronex.clientApp.presentation.p12Installer;
using Xunit;

namespace Tests
{
    /// <summary>The Windows Forms installer, made as Program.Main makes it, under Mono and Xvfb.</summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Tests check for this status text by containment, since the status box can hold other
        /// lines besides it.
        /// </summary>
        const string READ_FAILED = "プロキシの設定を自動で読み込めませんでした。";
        /// <summary>
        /// Controls expected to show and hide together with the key; txtPacUrl is left out because
        /// it follows the auto-config check box instead.
        /// </summary>
        static readonly string[] STEP2 = { "lblStep2", "chkUseAutoConfig", "lblProxyAddr", "txtProxyAddr", "lblProxyPort", "txtProxyPort", "lblProxyUser", "txtProxyUser", "lblProxyPasswd", "txtProxyPasswd", "lblNoteProxy" };
        static readonly string[] STEP3 = { "lblStep3", "btnInstExec" };
        /// <summary>
        /// Replaced on each Start and closed by Close and Dispose.
        /// </summary>
        MainForm _form;

        /// <summary>
        /// The cast throws if the field holds another control type, and a wrong name makes GetField
        /// return null, so the lookup fails with a NullReferenceException.
        /// </summary>
        T C<T>(string name) where T : Control
        {
            return Priv.Get<T>(_form, name);
        }

        /// <summary>
        /// Parts are numbered 1 to 5, matching txtInstKey1 to txtInstKey5.
        /// </summary>
        TextBox Key(int part)
        {
            return C<TextBox>("txtInstKey" + part);
        }

        void Start()
        {
            // Closing first keeps a test that calls Start twice from leaving the first form open
            // beside the new one.
            Close();
            // Written before the form is made; 528040 is above 378389, the release the check
            // accepts in TheNetFrameworkCheckNeedsRelease378389.
            Reg.NetRelease(528040);
            _form = new MainForm();
            _form.Show();
            // Lets the messages queued by Show run before any assert reads the controls.
            Application.DoEvents();
        }

        void Close()
        {
            // The Finish test leaves the form disposed, so it is not closed a second time.
            if (_form != null && !_form.IsDisposed)
            {
                _form.Close();
            }
            Application.DoEvents();
        }

        /// <summary>
        /// xUnit makes a new instance for each test and calls Dispose after it, so this runs after
        /// every test.
        /// </summary>
        public void Dispose()
        {
            Close();
            // ProxyEnable 0 with no server or script, so the next form reads no proxy unless its
            // test writes one.
            Reg.InternetSettings(0, null, null);
        }

        /// <summary>Types the characters at the caret, as the keyboard does.</summary>
        static void Type(TextBox box, string chars)
        {
            foreach (char c in chars)
            {
                // Replacing the selection raises TextChanged once per character, so the form's
                // key-entry handling runs as it would for keystrokes.
                box.SelectedText = c.ToString();
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Part i goes to box i + 1; fewer than five parts fills only the first boxes.
        /// </summary>
        void TypeKey(params string[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                Type(Key(i + 1), parts[i]);
            }
        }

        void AssertShown(bool shown, params string[] names)
        {
            foreach (string name in names)
            {
                // The failure message names the control and the state it wrongly had.
                Assert.True(C<Control>(name).Visible == shown, name + (shown ? " hidden" : " shown"));
            }
        }

        [Fact]
        public void StartShowsStep1AloneAndLogsTheSystemInfo()
        {
            // Only log text written after this point is searched; Log.Read gives an empty string,
            // so 0, when nothing has been logged yet.
            int logged = Log.Read().Length;
            Start();
            AssertShown(true, "lblStep1", "txtInstKey1", "txtInstKey2", "txtInstKey3", "txtInstKey4", "txtInstKey5");
            AssertShown(false, STEP2.Concat(STEP3).Concat(new[] { "txtPacUrl" }).ToArray());

            Assert.Contains("[SystemInfo]", Log.Read().Substring(logged));
        }

        [Fact]
        public void TheProxyOrTheAutoConfigUrlComesFromTheRegistry()
        {
            // With ProxyEnable 1, "proxy.local:8080" is split at the colon into the address and
            // the port boxes.
            Reg.InternetSettings(1, "proxy.local:8080", null);
            Start();
            Assert.Equal("proxy.local", C<TextBox>("txtProxyAddr").Text);
            Assert.Equal("8080", C<TextBox>("txtProxyPort").Text);
            Assert.DoesNotContain(READ_FAILED, C<TextBox>("txtStatus").Text);

            // Only AutoConfigURL with ProxyEnable 0: the form checks the auto-config box and shows
            // the URL.
            Reg.InternetSettings(0, null, "http://pac.local/proxy.pac");
            Start();
            Assert.True(C<CheckBox>("chkUseAutoConfig").Checked);
            Assert.Equal("http://pac.local/proxy.pac", C<TextBox>("txtPacUrl").Text);
            Assert.DoesNotContain(READ_FAILED, C<TextBox>("txtStatus").Text);
        }

        [Fact]
        public void ProxySettingsWithoutProxyEnableAreReportedAsUnreadable()
        {
            // A ProxyServer without any ProxyEnable value gives READ_FAILED and leaves the address
            // box empty.
            Reg.InternetSettings(null, "proxy.local:8080", null);
            Start();
            Assert.Contains(READ_FAILED, C<TextBox>("txtStatus").Text);
            Assert.Equal(string.Empty, C<TextBox>("txtProxyAddr").Text);
        }

        [Fact]
        public void TheNetFrameworkCheckNeedsRelease378389()
        {
            Start();
            // Written after Start and the method is called directly, so each call sees the value
            // of that moment: 378389 passes, 378388 fails, and a missing key fails.
            Reg.NetRelease(378389);
            Assert.True((bool)Priv.Call(_form, "_HasNetFrameworkOver45"));
            Reg.NetRelease(378388);
            Assert.False((bool)Priv.Call(_form, "_HasNetFrameworkOver45"));
            Reg.NetRelease(null);
            Assert.False((bool)Priv.Call(_form, "_HasNetFrameworkOver45"));
        }

        [Fact]
        public void KeyEntryDropsOutsideCharactersMovesOnAndShowsStepsForFiveCompleteParts()
        {
            Start();
            Type(Key(1), "ABC");
            Key(1).SelectionStart = 1;
            // "I" is outside the key alphabet, so it is dropped and the caret stays at 1.
            Type(Key(1), "I");
            Assert.Equal("ABC", Key(1).Text);
            Assert.Equal(1, Key(1).SelectionStart);

            Key(1).SelectionStart = 3;
            // The fifth character completes part 1 and focus moves to part 2, but one complete
            // part is not enough to show steps 2 and 3.
            Type(Key(1), "DE");
            Assert.Same(Key(2), _form.ActiveControl);
            AssertShown(false, STEP2.Concat(STEP3).ToArray());

            Type(Key(2), "FGHJK");
            Type(Key(3), "LMNPQ");
            Type(Key(4), "RSTUV");
            Type(Key(5), "WXYZ2");
            AssertShown(true, STEP2.Concat(STEP3).ToArray());
            // Auto-config is unchecked, so the script URL stays hidden even with step 2 shown.
            AssertShown(false, "txtPacUrl");

            // Backspace in the third part hides steps 2 and 3; typing it complete again and
            // entering the fourth part shows them.
            Key(3).Select(4, 1);
            // Replacing the selected fifth character with nothing deletes it, leaving four
            // characters.
            Key(3).SelectedText = string.Empty;
            Application.DoEvents();
            AssertShown(false, STEP2.Concat(STEP3).ToArray());
            Type(Key(3), "Q");
            // Focus moves on as it did for part 1, and because parts 4 and 5 are still complete,
            // the steps show again.
            Assert.Same(Key(4), _form.ActiveControl);
            AssertShown(true, STEP2.Concat(STEP3).ToArray());
        }

        [Fact]
        public void TheAutoConfigCheckBoxSwapsThePacUrlForTheProxyBoxes()
        {
            Start();
            // The check box is only visible once all five parts are complete.
            TypeKey("ABCDE", "FGHJK", "LMNPQ", "RSTUV", "WXYZ2");
            string[] boxes = { "txtProxyAddr", "txtProxyPort", "txtProxyUser", "txtProxyPasswd" };
            var check = C<CheckBox>("chkUseAutoConfig");

            check.Checked = true;
            Assert.True(C<TextBox>("txtPacUrl").Visible);
            Assert.Equal("自動構成スクリプト：", check.Text);
            // Checking shows the script URL, relabels the box and disables all four proxy boxes;
            // unchecking reverses each of the three.
            Assert.All(boxes, name => Assert.False(C<TextBox>(name).Enabled));

            check.Checked = false;
            Assert.False(C<TextBox>("txtPacUrl").Visible);
            Assert.Equal("自動構成スクリプトを使う", check.Text);
            Assert.All(boxes, name => Assert.True(C<TextBox>(name).Enabled));
        }

        [Fact]
        public void InstallRefusesAKeyWhoseChecksumFailsAndSendsNothing()
        {
            Start();
            // Each part passes the alphabet filter, but the joined key fails the checksum, as the
            // next assert confirms.
            TypeKey("AAAAA", "AAAAA", "AAAAA", "AAAAA", "AAAAA");
            Assert.False(MyEncode.ChkLicenseString("AAAAAAAAAAAAAAAAAAAAAAAAA"));

            // The error box is modal: the timer closes it from inside its message loop.
            string boxTitle = null;
            // A Windows Forms Timer ticks on the UI thread, so it still fires inside the modal
            // box's message loop while PerformClick is blocked.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // The error box is whichever open form is not _form.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _form);
                    if (box != null)
                    {
                        // Stopped first so that a later tick cannot close another form.
                        timer.Stop();
                        boxTitle = box.Text;
                        box.Close();
                    }
                };
                timer.Start();
                C<Button>("btnInstExec").PerformClick();
            }

            Assert.Equal("エラー", boxTitle);
            string status = C<TextBox>("txtStatus").Text;
            Assert.Contains("インストールキーを正しく入力してください。", status);
            // The error line without the certificate-fetch message shows that the install stopped
            // before contacting any server.
            Assert.DoesNotContain("証明書を取得しています", status);
        }

        [Fact]
        public void ClearEmptiesTheStatusBox()
        {
            Start();
            C<TextBox>("txtStatus").Text = "message";
            C<Button>("btnClearMsg").PerformClick();
            Assert.Equal(string.Empty, C<TextBox>("txtStatus").Text);
        }

        [Fact]
        public void FinishClosesTheForm()
        {
            Start();
            // PerformClick does nothing on a hidden button, so btnFin is shown first.
            C<Button>("btnFin").Show();
            C<Button>("btnFin").PerformClick();
            // Lets the close finish; a form shown with Show is disposed when it closes.
            Application.DoEvents();
            Assert.True(_form.IsDisposed);
        }
    }
}
