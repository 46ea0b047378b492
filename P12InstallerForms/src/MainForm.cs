/*
 * Runs a certificate setup window. On opening, it logs system and .NET details, creates a Protocol
 * object, pre-fills the proxy settings read through that object, and warns when the registry shows
 * a .NET 4 release below 4.5. The user types a five-part key; each part is normalized and checked
 * as it changes, and the proxy step and install button appear only when all five parts pass.
 * Clicking install checks the joined key and hands the proxy settings to the Protocol object. It
 * then fetches a package with GetP12, takes the client and then the root certificate data out of
 * it with two GetFileData calls, registers both, confirms the client certificate is in the store
 * and tests a secure connection. Each step stops at its first failure and appends a message to the
 * status box; on success the key entry is replaced by a finish button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using jp.co.obronex.clientApp.common;
using jp.co.obronex.clientApp.foundation.logger;
using Microsoft.Win32;
using System.Text;
using System.IO;

namespace jp.co.obronex.clientApp.presentation.p12Installer {

	/// <summary>
	/// Setup window for the install key and proxy settings. It fetches the client and root
	/// certificates, registers both, then tests a secure connection to the service.
	/// </summary>
	public class MainForm : Form {
		/// <summary>
		/// Created in the constructor and shared by every handler. It carries the proxy settings
		/// from startup into btnInstExec_Click, so the install flow depends on the constructor
		/// having run Init and InitProxy on it first.
		/// </summary>
		private Protocol _p = null;
		/// <summary>
		/// Reused for single-line messages that are appended to txtStatus; it holds no state
		/// between handlers.
		/// </summary>
		private string _strMsg = string.Empty;
		/// <summary>
		/// Built only when the .NET check fails, and stays null otherwise.
		/// </summary>
		private StringBuilder _sbMsg = null;

		private IContainer components = null;
		private TextBox txtInstKey1;
		private TextBox txtInstKey2;
		private TextBox txtInstKey3;
		private TextBox txtInstKey4;
		private TextBox txtInstKey5;
		private Button btnInstExec;
		private TextBox txtStatus;
		private Label lblStep1;
		private Label lblStep3;
		private Label lblStep4;
		private Button btnFin;
		private Label lblRelease;
		private Label lblInstKeyNote;
		private Label lblStep2;
		private Label lblProxyAddr;
		private TextBox txtProxyAddr;
		private Label lblProxyPort;
		private TextBox txtProxyPort;
		private Label lblNoteProxy;
		private Label lblProxyUser;
		private TextBox txtProxyUser;
		private Label lblProxyPasswd;
		private TextBox txtProxyPasswd;
		private TextBox txtPacUrl;
		private CheckBox chkUseAutoConfig;
		private Button btnClearMsg;
		private WebBrowser Browser;

		/// <summary>
		/// InitializeComponent must run first, because the log lines below read lblRelease.Text and
		/// the proxy code writes into controls.
		/// </summary>
		public MainForm()
		{
			try {
				InitializeComponent();

				string root = CommonFunc.GetAppRootDir();

				Logger.Output.Info("====================================================================================================");
				Logger.Output.Info("[SystemInfo]");
				Logger.Output.Info("OS/version:" + OsMng.Ver);
				Logger.Output.Info("OS/version name:" + OsMng.VerName);
				Logger.Output.Info("Platform:" + OsMng.Platform);
				Logger.Output.Info("OS/major version:" + OsMng.MajorVer);
				Logger.Output.Info("OS/minor version:" + OsMng.MinorVer);
				Logger.Output.Info("OS/build version:" + OsMng.BuildVer);
				Logger.Output.Info("OS/revision:" + OsMng.RevisionVer);
				Logger.Output.Info("OS/service pack:" + OsMng.ServicePack);
				Logger.Output.Info("OS/major revision version:" + OsMng.MajorRevisionVer);
				Logger.Output.Info("OS/minor revision version:" + OsMng.MinorRevisionVer);
				Logger.Output.Info(".NET version:" + Environment.Version.ToString());
				Logger.Output.Info("AppVersion:" + lblRelease.Text);
				Logger.Output.Info("AppRootDir:" + root);

				// Directory.GetFiles lists only the top level of the root directory, so files in
				// subfolders are not logged.
				foreach (string file in Directory.GetFiles(root)) {
					Logger.Output.Info("AppFiles:" + Path.GetFileName(file));
				} 

				Logger.Output.Info("====================================================================================================");

				_p = new Protocol();
				// When Init returns false, the form is closed and proxy and .NET setup are
				// skipped.
				if (!_p.Init()) {
					Logger.Output.Info("Close.");
					Close();
					return;
				}
				
				// プロキシの設定を取得
				if (!_p.InitProxy()) {
					// 失敗
					_strMsg = "プロキシの設定を自動で読み込めませんでした。もしかしたら手動でプロキシの設定が必要になるかもしれません。" + Environment.NewLine;
					txtStatus.Text += _strMsg;
					txtStatus.Update();
				} else {
					// 成功
					if (_p.UseAutoConfig()) {
						// 自動構成スクリプトが使われていた場合・・・
						chkUseAutoConfig.Checked = true;

						txtPacUrl.Text = _p.GetPacUrl();
						txtPacUrl.Update();

						// Setting Checked above already raised chkUseAutoConfig_CheckedChanged,
						// which showed this box and disabled the manual proxy fields. Hiding it
						// again keeps step 2 out of sight until all five key parts pass;
						// _ShowProxyInfo shows it again then.
						txtPacUrl.Hide(); // pacの情報は検索まで使うだけ
					} else if (_p.IsProxyEnable()) {
						// Only the address and port are pre-filled from the system settings; the
						// user and password boxes stay empty for the user to fill.
						txtProxyAddr.Text = _p.GetProxyAddr();
						txtProxyPort.Text = _p.GetProxyPort().ToString();
						txtProxyAddr.Update();
						txtProxyPort.Update();
					}
				}				

				// 異常判定：盛り合わせ項目１：.NETFramework4.5 以上が必要
				if (!_HasNetFrameworkOver45()) {
					// The warning does not stop startup; the form stays open and the key can still
					// be entered.
					_sbMsg = new StringBuilder();
					_sbMsg.AppendLine(".NETFramework4.5 以上が必要です。");
					_sbMsg.AppendLine("now version ->" + Environment.Version.ToString());
					txtStatus.Text += _sbMsg.ToString();
					txtStatus.Update();
					MessageBox.Show(".NETFramework4.5 以上が必要です。", "WARNING", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			} catch(Exception ex) {
				// Each handler follows the same pattern: it logs any exception as fatal and
				// rethrows it, so failures still reach the caller.
				Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
				throw ex;
			}
		}

		// 異常判定：盛り合わせ項目１：.NETFramework4.5 以上が必要 (HasNetFrameworkOver45)
		// true:4.5 以上　、　false：4.5 未満
		// 出来ない場合は、全てfalse
		private bool _HasNetFrameworkOver45() {

			const string sRegPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
			const string sRegKey = @"Release";
			// When the key exists but has no Release value, Convert.ToInt32 turns null into 0.
			// That is below this threshold, so the method returns false.
			const int iVerBorderline = 378389; // .NETFramework4.5 以上の規定の値。 

			// Reads the 32-bit registry view. A missing v4 Full key counts as below 4.5.
			using (RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(sRegPath)) {
				if (regKey == null) {
					// for Debug
					Logger.Output.Info("false");
					return false;
				}

				// Release 以下の値全てMS仕様の数値
				int iReleaseValue = Convert.ToInt32(regKey.GetValue(sRegKey));
				// For example 378389 passes and 378388 does not.
				if (iReleaseValue >= iVerBorderline) {
					// 規定の値以上の場合は、4.5以上なので、OKと判断
					// for Debug
					Logger.Output.Info(iReleaseValue.ToString());
					Logger.Output.Info("true");
					return true;
				}

				// for Debug
				Logger.Output.Info(iReleaseValue.ToString());
				Logger.Output.Info("false");
			}
			return false;
		}

		/// <summary>
		/// Wired to TextChanged on all five key parts. Setting Text from code, as normalization and
		/// the final clear do, runs this handler again.
		/// </summary>
		private void txtInstKey_TextChanged(object sender, EventArgs e) {
			try {
				TextBox curText = (TextBox)sender;

				// Focus moves on only when a part has exactly 5 characters after normalization.
				// The fifth part instead re-checks all parts and shows the proxy fields and
				// install button.
				if (_VerifyLicenseText(curText)) {
					// The case labels match the Name values set in InitializeComponent, so
					// renaming a control there breaks the focus chain.
					switch (curText.Name) {
					case "txtInstKey1":
						txtInstKey2.Focus();
						txtInstKey2.SelectAll();
						break;
					case "txtInstKey2":
						txtInstKey3.Focus();
						txtInstKey3.SelectAll();
						break;
					case "txtInstKey3":
						txtInstKey4.Focus();
						txtInstKey4.SelectAll();
						break;
					case "txtInstKey4":
						txtInstKey5.Focus();
						txtInstKey5.SelectAll();
						break;
					case "txtInstKey5":
						_VerifyAllLicenseText();
						// The result of the full check is ignored here; the install button becomes
						// visible only if every part passed.
						btnInstExec.Focus();
					break;
					default:
						break;
					}
				} else {
					// Any invalid part hides step 2 and the install button. _VerifyAllLicenseText
					// only shows them and never hides them.
					_HideProxyInfo();
					_HideInstallButton();					
				}				
			} catch(Exception ex) {
				Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
				throw ex;
			}
		}

		/// <summary>
		/// Wired to parts 2 to 5 only. Re-checks every part so the later steps reappear when focus
		/// returns to a complete key.
		/// </summary>
		private void txtInstKey_Enter(object sender, EventArgs e) {
			try {
				_VerifyAllLicenseText();
			} catch(Exception ex) {
				Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
				throw ex;
			}
		}

		/// <summary>
		/// Returns true only for an unchanged, exactly five-character part. For example, a caret at
		/// 3 after an input that normalization rewrites ends up at 2, and false is returned for
		/// that pass.
		/// </summary>
		private bool _VerifyLicenseText(TextBox curText) {
			string strText = curText.Text;
			int iSelStart = curText.SelectionStart;
			// When normalization rewrites the text, the caret goes back one place and false is
			// returned so focus stays put. Assigning Text raises TextChanged again, which checks
			// the rewritten value.
			if (MyEncode.NormalizeLicenseText(ref strText)) {
				curText.Text = strText;
				curText.SelectionStart = iSelStart - 1;
				return false;
			}

			// MaxLength is 5, so typed input cannot exceed five characters. A part such as "AB1C"
			// gives length 4 and returns false.
			if (strText.Length == 5) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true only when all five parts pass. Because each call may rewrite a box's text,
		/// this check can itself raise TextChanged on the first failing part.
		/// </summary>
		private bool _VerifyAllLicenseText() {
			// Stops at the first part that fails; parts after it are not normalized in this pass.
			if (_VerifyLicenseText(txtInstKey1) &&
				_VerifyLicenseText(txtInstKey2) &&
				_VerifyLicenseText(txtInstKey3) &&
				_VerifyLicenseText(txtInstKey4) &&
				_VerifyLicenseText(txtInstKey5)) {
				_ShowProxyInfo();
				_ShowInstallButton();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Only visibility changes; the typed proxy values and the checkbox state are kept for when
		/// the fields are shown again.
		/// </summary>
		private void _HideProxyInfo() {
			lblStep2.Hide();
			chkUseAutoConfig.Hide();
			txtPacUrl.Hide();
			lblProxyAddr.Hide();
			txtProxyAddr.Hide();
			lblProxyPort.Hide();
			txtProxyPort.Hide();
			lblProxyUser.Hide();
			txtProxyUser.Hide();
			lblProxyPasswd.Hide();
			txtProxyPasswd.Hide();
			lblNoteProxy.Hide();
		}

		/// <summary>
		/// The PAC box follows the checkbox rather than always showing, so a hidden PAC URL stays
		/// hidden while the checkbox is unchecked.
		/// </summary>
		private void _ShowProxyInfo() {
			lblStep2.Show();
			chkUseAutoConfig.Show();
			if (chkUseAutoConfig.Checked) {
				txtPacUrl.Show();
			} else {
				txtPacUrl.Hide();
			}
			lblProxyAddr.Show();
			txtProxyAddr.Show();
			lblProxyPort.Show();
			txtProxyPort.Show();
			lblProxyUser.Show();
			txtProxyUser.Show();
			lblProxyPasswd.Show();
			txtProxyPasswd.Show();
			lblNoteProxy.Show();
		}

		/// <summary>
		/// Also raised when the constructor sets Checked from the system settings. While checked,
		/// the manual proxy fields are disabled, and btnInstExec_Click reads only the PAC URL.
		/// </summary>
		private void chkUseAutoConfig_CheckedChanged(object sender, EventArgs e) {
			try {
				if (chkUseAutoConfig.Checked) {
					txtPacUrl.Show();
					chkUseAutoConfig.Text = "自動構成スクリプト：";
					_DisableProxy();
				} else {
					txtPacUrl.Hide();
					chkUseAutoConfig.Text = "自動構成スクリプトを使う";
					_EnableProxy();
				}
			} catch(Exception ex) {
				Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
				throw ex;
			}
		}

		/// <summary>
		/// Enables the boxes but does not change their visibility, so they may still be hidden by
		/// _HideProxyInfo.
		/// </summary>
		private void _EnableProxy() {
			txtProxyAddr.Enabled = true;
			txtProxyPort.Enabled = true;
			txtProxyUser.Enabled = true;
			txtProxyPasswd.Enabled = true;
		}

		private void _DisableProxy() {
			txtProxyAddr.Enabled = false;
			txtProxyPort.Enabled = false;
			txtProxyUser.Enabled = false;
			txtProxyPasswd.Enabled = false;
		}

		private void _HideInstallButton() {
			lblStep3.Hide();
			btnInstExec.Hide();
		}

		private void _ShowInstallButton() {
			lblStep3.Show();
			btnInstExec.Show();
		}

		/// <summary>
		/// Parts are joined with no separator, e.g. five 5-character parts give 25 characters.
		/// </summary>
		private string GetLicenseStr() {
			// No trimming or separators are applied. A short part produces a shorter string, which
			// is left for ChkLicenseString to judge.
			StringBuilder sb = new StringBuilder();
			sb.Append(txtInstKey1.Text);
			sb.Append(txtInstKey2.Text);
			sb.Append(txtInstKey3.Text);
			sb.Append(txtInstKey4.Text);
			sb.Append(txtInstKey5.Text);
			return sb.ToString();
		}

		private void btnInstExec_Click(object sender, EventArgs e) {
			try {
				string licStr = GetLicenseStr();

				// The key is checked before any proxy setup or network call, so an invalid key
				// changes nothing but the status box.
				if (!MyEncode.ChkLicenseString(licStr)) {
					_strMsg = "インストールキーを正しく入力してください。" + Environment.NewLine;
					txtStatus.Text += _strMsg;
					txtStatus.Update();
					MessageBox.Show(_strMsg, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				if (chkUseAutoConfig.Checked) {
					// The proxy found through the PAC URL is copied into the boxes, then passed on
					// with the typed user and password. If the lookup fails, the fields stay
					// disabled and SetProxyInfo is not called.
					if (_p.SetAutoProxyInfo(txtPacUrl.Text)) {
						// pacアドレスによるプロキシ情報取得成功
						_EnableProxy();
						txtProxyAddr.Text = _p.GetProxyAddr();
						txtProxyPort.Text = _p.GetProxyPort().ToString();
						_p.SetProxyInfo(txtProxyAddr.Text, txtProxyPort.Text, txtProxyUser.Text, txtProxyPasswd.Text);
					} else {
						// pacアドレスによるプロキシ情報取得失敗
						_DisableProxy();
					}
				} else {
					_p.SetProxyInfo(txtProxyAddr.Text, txtProxyPort.Text, txtProxyUser.Text, txtProxyPasswd.Text);
				}

				// Update repaints txtStatus at once. The calls below run on the UI thread and
				// block it, so without Update this line would not appear until they finish.
				txtStatus.Text += "証明書を取得しています。(5秒ほどかかります)" + Environment.NewLine;
				txtStatus.Update();

				// P12取得
				string strMsg = string.Empty;
				string p12 = _p.GetP12(licStr, ref strMsg, false);
				// GetP12 reports failure through a non-empty strMsg, not through its return value.
				if (!string.IsNullOrEmpty(strMsg)) {
					ShowRegistFailedMsg(strMsg);
					// Matches the message text itself, so changing that wording stops focus moving
					// to the proxy user box.
					if (strMsg.Contains("ユーザとパスワードを正しく設定してください")) {
						txtProxyUser.Focus();
					}
					return;
				}

				// 証明書作成
				txtStatus.Text += "証明書を登録しています。(15秒ほどかかります)" + Environment.NewLine;
				txtStatus.Update();

				// p12ファイル取得
				int offset = 0;
				// Both GetFileData calls take the same p12 and offset. The second call
				// relies on the value the first leaves behind, so they must stay in this order and
				// share the variable.
				byte[] bufFileData = _p.GetFileData(p12, ref offset, ref strMsg);
				if (bufFileData == null) {
					ShowRegistFailedMsg(strMsg);
					return;
				}

				// 自分の身分証明書をストアに登録
				string serialNumber = P12Util.RegistP12(bufFileData, _p.GetPasswd(), ref strMsg);
				if (serialNumber == null) {
					ShowRegistFailedMsg(strMsg);
					return;
				}

				// ルート証明書取得
				byte[] bufRootFile = _p.GetFileData(p12, ref offset, ref strMsg);
				if (bufRootFile == null) {
					txtStatus.Text += "[エラー10] 通信エラー。ルート証明書が取得できません。" + Environment.NewLine;
					ShowRegistFailedMsg(strMsg);
					return;
				}

				// 取得したルート証明書をストアに登録
				if (!P12Util.RegistRootCer(bufRootFile)) {
					txtStatus.Text += "[エラー09.2] 証明書ストアに自分の鍵が登録できません。" + Environment.NewLine;
					ShowRegistFailedMsg(strMsg);
					return;
				}
				// 自分の身分証明書がストアに登録されているか確認
				if (!P12Util.HasMyCert(serialNumber)) {
					txtStatus.Text += "[エラー09] 証明書ストアに自分の鍵が登録できません。" + Environment.NewLine;
					ShowRegistFailedMsg(strMsg);
					return;
				}

				// ssl-connect
				if (!_p.ConnSslToObronex(serialNumber, false)) {
					txtStatus.Text += "[エラー08] obronexサイトに接続できません。" + Environment.NewLine;
					ShowRegistFailedMsg(strMsg);
					return;
				}

				// おしまい
				txtStatus.Text += "登録が完了しました。" + Environment.NewLine;
				txtStatus.Update();

				// Clearing each part raises TextChanged, which also hides step 2 and the install
				// button.
				txtInstKey1.Text = string.Empty;
				txtInstKey2.Text = string.Empty;
				txtInstKey3.Text = string.Empty;
				txtInstKey4.Text = string.Empty;
				txtInstKey5.Text = string.Empty;
				// Hiding the key entry, the install button and the clear button leaves only the
				// finish button, so the install cannot be run twice from this window.
				lblStep1.Hide();
				txtInstKey1.Hide();
				txtInstKey2.Hide();
				txtInstKey3.Hide();
				txtInstKey4.Hide();
				txtInstKey5.Hide();
				lblStep3.Hide();
				btnInstExec.Hide();
				lblInstKeyNote.Hide();
				btnClearMsg.Hide();

				lblStep4.Show();
				btnFin.Show();
				btnFin.Focus();
					
			} catch(Exception ex) {
				Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
				throw ex;
			}
		}


		/// <summary>
		/// msg may be empty; the generic failure line is appended in every case.
		/// </summary>
		private void ShowRegistFailedMsg(string msg) {
				// Writes the specific reason first, when there is one, then the fixed failure
				// line. Callers may pass a strMsg left over from an earlier step.
				if (!string.IsNullOrEmpty(msg)) {
					txtStatus.Text += Environment.NewLine + msg + Environment.NewLine;
					txtStatus.Update();
				}

				txtStatus.Text += Environment.NewLine + "[エラー] 登録に失敗しました。" + Environment.NewLine;
				txtStatus.Update();
		}

		private void btnClearMsg_Click(object sender, EventArgs e) {
			try {
				// Clears the whole status box, including startup warnings, but not the log written
				// by Logger.
				txtStatus.Text= string.Empty;
				txtStatus.Update();
			} catch(Exception ex) {
				Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
				throw ex;
			}
		}

		private void btnFin_Click(object sender, EventArgs e) {
			try {
				// Closing the form here ends the setup; the finish button is visible only after a
				// successful install.
				Close();
			} catch(Exception ex) {
				Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
				throw ex;
			}
		}

		/// <summary>
		/// Releases the designer component container when disposing, then lets the Form base class
		/// dispose the controls.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets up the layout. All five key parts force upper case and cap input at 5 characters.
		/// Only parts 2 to 5 get the Enter handler. Step 2, the install button, step 4 and the
		/// finish button start hidden, so the form opens showing only the key entry and status box.
		/// </summary>
		private void InitializeComponent() {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
			txtInstKey1 = new TextBox();
			txtInstKey2 = new TextBox();
			txtInstKey3 = new TextBox();
			txtInstKey4 = new TextBox();
			txtInstKey5 = new TextBox();
			btnInstExec = new Button();
			txtStatus = new TextBox();
			lblStep1 = new Label();
			lblStep3 = new Label();
			lblStep4 = new Label();
			btnFin = new Button();
			lblRelease = new Label();
			lblInstKeyNote = new Label();
			lblStep2 = new Label();
			lblProxyAddr = new Label();
			txtProxyAddr = new TextBox();
			lblProxyPort = new Label();
			txtProxyPort = new TextBox();
			lblNoteProxy = new Label();
			lblProxyUser = new Label();
			txtProxyUser = new TextBox();
			lblProxyPasswd = new Label();
			txtProxyPasswd = new TextBox();
			txtPacUrl = new TextBox();
			chkUseAutoConfig = new CheckBox();
			btnClearMsg = new Button();
			Browser = new WebBrowser();
			SuspendLayout();
			// 
			// txtInstKey1
			// 
			txtInstKey1.BackColor = SystemColors.Window;
			txtInstKey1.CharacterCasing = CharacterCasing.Upper;
			txtInstKey1.Font = new Font("ＭＳ ゴシック", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtInstKey1.ImeMode = ImeMode.Disable;
			txtInstKey1.Location = new Point(14, 41);
			txtInstKey1.MaxLength = 5;
			txtInstKey1.Name = "txtInstKey1";
			txtInstKey1.Size = new Size(72, 28);
			txtInstKey1.TabIndex = 0;
			txtInstKey1.WordWrap = false;
			txtInstKey1.TextChanged += new EventHandler(txtInstKey_TextChanged);
			// 
			// txtInstKey2
			// 
			txtInstKey2.CharacterCasing = CharacterCasing.Upper;
			txtInstKey2.Font = new Font("ＭＳ ゴシック", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtInstKey2.ImeMode = ImeMode.Disable;
			txtInstKey2.Location = new Point(91, 41);
			txtInstKey2.MaxLength = 5;
			txtInstKey2.Name = "txtInstKey2";
			txtInstKey2.Size = new Size(72, 28);
			txtInstKey2.TabIndex = 1;
			txtInstKey2.WordWrap = false;
			txtInstKey2.TextChanged += new EventHandler(txtInstKey_TextChanged);
			txtInstKey2.Enter += new EventHandler(txtInstKey_Enter);
			// 
			// txtInstKey3
			// 
			txtInstKey3.CharacterCasing = CharacterCasing.Upper;
			txtInstKey3.Font = new Font("ＭＳ ゴシック", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtInstKey3.ImeMode = ImeMode.Disable;
			txtInstKey3.Location = new Point(168, 41);
			txtInstKey3.MaxLength = 5;
			txtInstKey3.Name = "txtInstKey3";
			txtInstKey3.Size = new Size(72, 28);
			txtInstKey3.TabIndex = 2;
			txtInstKey3.WordWrap = false;
			txtInstKey3.TextChanged += new EventHandler(txtInstKey_TextChanged);
			txtInstKey3.Enter += new EventHandler(txtInstKey_Enter);
			// 
			// txtInstKey4
			// 
			txtInstKey4.CharacterCasing = CharacterCasing.Upper;
			txtInstKey4.Font = new Font("ＭＳ ゴシック", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtInstKey4.ImeMode = ImeMode.Disable;
			txtInstKey4.Location = new Point(245, 41);
			txtInstKey4.MaxLength = 5;
			txtInstKey4.Name = "txtInstKey4";
			txtInstKey4.Size = new Size(72, 28);
			txtInstKey4.TabIndex = 3;
			txtInstKey4.WordWrap = false;
			txtInstKey4.TextChanged += new EventHandler(txtInstKey_TextChanged);
			txtInstKey4.Enter += new EventHandler(txtInstKey_Enter);
			// 
			// txtInstKey5
			// 
			txtInstKey5.CharacterCasing = CharacterCasing.Upper;
			txtInstKey5.Font = new Font("ＭＳ ゴシック", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtInstKey5.ImeMode = ImeMode.Disable;
			txtInstKey5.Location = new Point(322, 41);
			txtInstKey5.MaxLength = 5;
			txtInstKey5.Name = "txtInstKey5";
			txtInstKey5.Size = new Size(72, 28);
			txtInstKey5.TabIndex = 4;
			txtInstKey5.WordWrap = false;
			txtInstKey5.TextChanged += new EventHandler(txtInstKey_TextChanged);
			txtInstKey5.Enter += new EventHandler(txtInstKey_Enter);
			// 
			// btnInstExec
			// 
			btnInstExec.AutoSize = true;
			btnInstExec.Cursor = Cursors.Hand;
			btnInstExec.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			btnInstExec.Location = new Point(288, 278);
			btnInstExec.Name = "btnInstExec";
			btnInstExec.Size = new Size(109, 30);
			btnInstExec.TabIndex = 12;
			btnInstExec.Text = "インストール";
			btnInstExec.UseVisualStyleBackColor = true;
			btnInstExec.Visible = false;
			btnInstExec.Click += new EventHandler(btnInstExec_Click);
			// 
			// txtStatus
			// 
			txtStatus.BackColor = SystemColors.Info;
			txtStatus.BorderStyle = BorderStyle.FixedSingle;
			txtStatus.Location = new Point(14, 311);
			txtStatus.Multiline = true;
			txtStatus.Name = "txtStatus";
			txtStatus.ReadOnly = true;
			txtStatus.Size = new Size(380, 118);
			txtStatus.TabIndex = 20;
			txtStatus.TabStop = false;
			// 
			// lblStep1
			// 
			lblStep1.AutoSize = true;
			lblStep1.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblStep1.Location = new Point(10, 24);
			lblStep1.Name = "lblStep1";
			lblStep1.Size = new Size(207, 13);
			lblStep1.TabIndex = 30;
			lblStep1.Text = "①インストール キーを入力してください。";
			// 
			// lblStep3
			// 
			lblStep3.AutoSize = true;
			lblStep3.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblStep3.Location = new Point(10, 261);
			lblStep3.Name = "lblStep3";
			lblStep3.Size = new Size(203, 13);
			lblStep3.TabIndex = 32;
			lblStep3.Text = "③「インストール」をクリックしてください。";
			lblStep3.Visible = false;
			// 
			// lblStep4
			// 
			lblStep4.AutoSize = true;
			lblStep4.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblStep4.Location = new Point(10, 453);
			lblStep4.Name = "lblStep4";
			lblStep4.Size = new Size(137, 13);
			lblStep4.TabIndex = 33;
			lblStep4.Text = "④「完了」を押して終了。";
			lblStep4.Visible = false;
			// 
			// btnFin
			// 
			btnFin.Cursor = Cursors.Hand;
			btnFin.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			btnFin.Location = new Point(288, 470);
			btnFin.Name = "btnFin";
			btnFin.Size = new Size(106, 25);
			btnFin.TabIndex = 13;
			btnFin.Text = "完了";
			btnFin.UseVisualStyleBackColor = true;
			btnFin.Visible = false;
			btnFin.Click += new EventHandler(btnFin_Click);
			// 
			// lblRelease
			// 
			lblRelease.Font = new Font("MS UI Gothic", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblRelease.Location = new Point(16, 2);
			lblRelease.Name = "lblRelease";
			lblRelease.Size = new Size(391, 22);
			lblRelease.TabIndex = 40;
			lblRelease.Text = "2020年5月26日版";
			lblRelease.TextAlign = ContentAlignment.TopRight;
			// 
			// lblInstKeyNote
			// 
			lblInstKeyNote.Font = new Font("MS UI Gothic", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblInstKeyNote.ForeColor = SystemColors.HotTrack;
			lblInstKeyNote.Location = new Point(12, 76);
			lblInstKeyNote.Name = "lblInstKeyNote";
			lblInstKeyNote.Size = new Size(261, 25);
			lblInstKeyNote.TabIndex = 41;
			lblInstKeyNote.Text = "※小文字で入力しても、自動的に大文字に変換されます。\u3000\u3000SHIFTキーを押しながら入力をしないでも大丈夫です。";
			// 
			// lblStep2
			// 
			lblStep2.AutoSize = true;
			lblStep2.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblStep2.Location = new Point(10, 117);
			lblStep2.Name = "lblStep2";
			lblStep2.Size = new Size(252, 13);
			lblStep2.TabIndex = 31;
			lblStep2.Text = "②必要に応じてLAN（プロキシ）の設定をします。";
			lblStep2.Visible = false;
			// 
			// lblProxyAddr
			// 
			lblProxyAddr.AutoSize = true;
			lblProxyAddr.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblProxyAddr.Location = new Point(10, 176);
			lblProxyAddr.Name = "lblProxyAddr";
			lblProxyAddr.Size = new Size(53, 13);
			lblProxyAddr.TabIndex = 42;
			lblProxyAddr.Text = "アドレス：";
			lblProxyAddr.Visible = false;
			// 
			// txtProxyAddr
			// 
			txtProxyAddr.BackColor = SystemColors.Window;
			txtProxyAddr.Font = new Font("MS UI Gothic", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtProxyAddr.ImeMode = ImeMode.Disable;
			txtProxyAddr.Location = new Point(70, 170);
			txtProxyAddr.Name = "txtProxyAddr";
			txtProxyAddr.Size = new Size(213, 22);
			txtProxyAddr.TabIndex = 8;
			txtProxyAddr.Visible = false;
			txtProxyAddr.WordWrap = false;
			// 
			// lblProxyPort
			// 
			lblProxyPort.AutoSize = true;
			lblProxyPort.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblProxyPort.Location = new Point(288, 176);
			lblProxyPort.Name = "lblProxyPort";
			lblProxyPort.Size = new Size(45, 13);
			lblProxyPort.TabIndex = 43;
			lblProxyPort.Text = "ポート：";
			lblProxyPort.Visible = false;
			// 
			// txtProxyPort
			// 
			txtProxyPort.BackColor = SystemColors.Window;
			txtProxyPort.Font = new Font("MS UI Gothic", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtProxyPort.ImeMode = ImeMode.Disable;
			txtProxyPort.Location = new Point(338, 170);
			txtProxyPort.Name = "txtProxyPort";
			txtProxyPort.Size = new Size(55, 22);
			txtProxyPort.TabIndex = 9;
			txtProxyPort.Visible = false;
			txtProxyPort.WordWrap = false;
			// 
			// lblNoteProxy
			// 
			lblNoteProxy.AutoSize = true;
			lblNoteProxy.Font = new Font("MS UI Gothic", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblNoteProxy.ForeColor = SystemColors.HotTrack;
			lblNoteProxy.Location = new Point(12, 230);
			lblNoteProxy.Name = "lblNoteProxy";
			lblNoteProxy.Size = new Size(116, 11);
			lblNoteProxy.TabIndex = 44;
			lblNoteProxy.Text = "※通常は設定不要です。";
			lblNoteProxy.Visible = false;
			// 
			// lblProxyUser
			// 
			lblProxyUser.AutoSize = true;
			lblProxyUser.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblProxyUser.Location = new Point(10, 205);
			lblProxyUser.Name = "lblProxyUser";
			lblProxyUser.Size = new Size(47, 13);
			lblProxyUser.TabIndex = 45;
			lblProxyUser.Text = "ユーザ：";
			lblProxyUser.Visible = false;
			// 
			// txtProxyUser
			// 
			txtProxyUser.BackColor = SystemColors.Window;
			txtProxyUser.Font = new Font("MS UI Gothic", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtProxyUser.ImeMode = ImeMode.Disable;
			txtProxyUser.Location = new Point(62, 199);
			txtProxyUser.Name = "txtProxyUser";
			txtProxyUser.Size = new Size(126, 22);
			txtProxyUser.TabIndex = 10;
			txtProxyUser.Visible = false;
			txtProxyUser.WordWrap = false;
			// 
			// lblProxyPasswd
			// 
			lblProxyPasswd.AutoSize = true;
			lblProxyPasswd.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			lblProxyPasswd.Location = new Point(195, 205);
			lblProxyPasswd.Name = "lblProxyPasswd";
			lblProxyPasswd.Size = new Size(65, 13);
			lblProxyPasswd.TabIndex = 47;
			lblProxyPasswd.Text = "パスワード：";
			lblProxyPasswd.Visible = false;
			// 
			// txtProxyPasswd
			// 
			txtProxyPasswd.BackColor = SystemColors.Window;
			txtProxyPasswd.Font = new Font("MS UI Gothic", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtProxyPasswd.ImeMode = ImeMode.Disable;
			txtProxyPasswd.Location = new Point(267, 199);
			txtProxyPasswd.Name = "txtProxyPasswd";
			txtProxyPasswd.PasswordChar = '*';
			txtProxyPasswd.Size = new Size(126, 22);
			txtProxyPasswd.TabIndex = 11;
			txtProxyPasswd.Visible = false;
			txtProxyPasswd.WordWrap = false;
			// 
			// txtPacUrl
			// 
			txtPacUrl.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			txtPacUrl.ImeMode = ImeMode.Disable;
			txtPacUrl.Location = new Point(143, 139);
			txtPacUrl.Name = "txtPacUrl";
			txtPacUrl.Size = new Size(250, 20);
			txtPacUrl.TabIndex = 7;
			txtPacUrl.Visible = false;
			txtPacUrl.WordWrap = false;
			// 
			// chkUseAutoConfig
			// 
			chkUseAutoConfig.AutoSize = true;
			chkUseAutoConfig.Cursor = Cursors.Hand;
			chkUseAutoConfig.Location = new Point(10, 141);
			chkUseAutoConfig.Name = "chkUseAutoConfig";
			chkUseAutoConfig.Size = new Size(155, 17);
			chkUseAutoConfig.TabIndex = 6;
			chkUseAutoConfig.Text = "自動構成スクリプトを使う";
			chkUseAutoConfig.UseVisualStyleBackColor = true;
			chkUseAutoConfig.Visible = false;
			chkUseAutoConfig.CheckedChanged += new EventHandler(chkUseAutoConfig_CheckedChanged);
			// 
			// btnClearMsg
			// 
			btnClearMsg.Cursor = Cursors.Hand;
			btnClearMsg.Location = new Point(288, 435);
			btnClearMsg.Name = "btnClearMsg";
			btnClearMsg.Size = new Size(105, 23);
			btnClearMsg.TabIndex = 14;
			btnClearMsg.Text = "メッセージを消去";
			btnClearMsg.UseVisualStyleBackColor = true;
			btnClearMsg.Click += new EventHandler(btnClearMsg_Click);
			// 
			// Browser
			// 
			Browser.AllowWebBrowserDrop = false;
			Browser.IsWebBrowserContextMenuEnabled = false;
			Browser.Location = new Point(14, 277);
			Browser.MinimumSize = new Size(20, 20);
			Browser.Name = "Browser";
			Browser.ScrollBarsEnabled = false;
			Browser.Size = new Size(268, 28);
			Browser.TabIndex = 48;
			Browser.TabStop = false;
			Browser.Visible = false;
			Browser.WebBrowserShortcutsEnabled = false;
			// 
			// MainForm
			// 
			AutoScaleDimensions = new SizeF(7F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(408, 505);
			Controls.Add(Browser);
			Controls.Add(btnClearMsg);
			Controls.Add(chkUseAutoConfig);
			Controls.Add(txtPacUrl);
			Controls.Add(txtProxyPasswd);
			Controls.Add(lblProxyPasswd);
			Controls.Add(txtProxyUser);
			Controls.Add(lblProxyUser);
			Controls.Add(lblNoteProxy);
			Controls.Add(txtProxyPort);
			Controls.Add(lblProxyPort);
			Controls.Add(txtProxyAddr);
			Controls.Add(lblProxyAddr);
			Controls.Add(lblStep2);
			Controls.Add(lblInstKeyNote);
			Controls.Add(lblRelease);
			Controls.Add(btnFin);
			Controls.Add(lblStep4);
			Controls.Add(lblStep3);
			Controls.Add(lblStep1);
			Controls.Add(txtStatus);
			Controls.Add(btnInstExec);
			Controls.Add(txtInstKey5);
			Controls.Add(txtInstKey4);
			Controls.Add(txtInstKey3);
			Controls.Add(txtInstKey2);
			Controls.Add(txtInstKey1);
			Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			Icon = ((Icon)(resources.GetObject("$this.Icon")));
			Name = "MainForm";
			Text = "obronex証明書インストール";
			ResumeLayout(false);
			PerformLayout();
		}

	}
}
