/*
 * Provides a modal replacement for the standard message box, centered over its parent. The static
 * ShowDialog builds the form from a title, a body, a button set and the parent's size and
 * position, then focuses the default button, shows the form modally and returns Result. The
 * constructor first resets every control through InitializeControls and then applies its
 * arguments. Window_Loaded centers the form using the stored parent geometry, and each button
 * handler stores its MessageBoxResult and closes the form. Result stays null unless a button
 * handler ran before the window closed.
 */
using jp.co.obronex.clientApp.foundation.logger;
using System;
using System.Windows;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    /// <summary>
    /// MessageForm.xaml の相互作用ロジック
    /// </summary>
    public partial class MessageForm : Window
    {
        #region 定数、変数

        public const int INIT_WIDTH = 320;
        public const int INIT_HEIGHT = 180;

        public const MessageBoxResult RESULT_OK = MessageBoxResult.OK;
        public const MessageBoxResult RESULT_CANCEL = MessageBoxResult.Cancel;
        public const MessageBoxResult RESULT_YES = MessageBoxResult.Yes;
        public const MessageBoxResult RESULT_NO = MessageBoxResult.No;
        public const MessageBoxResult RESULT_NONE = MessageBoxResult.None;

        public const string TITLE_I = "お知らせ";
        public const string TITLE_W = "警告";
        public const string TITLE_Q = "確認";
        public const string TITLE_E = "エラー";

        private const string BLANK_TITLE = "タイトル";
        private const string BLANK_MSG = "空のメッセージ。";

        public MessageBoxResult? Result { get; set; }

        public double ParentWidth { get; set; }
        public double ParentHeight { get; set; }
        public double ParentLeft { get; set; }
        public double ParentTop { get; set; }

        #endregion 定数、変数

        /// <summary>
        /// parentWindow must be non-null, because its size and position are read before the form
        /// exists. The return value is null when the form closed without a button click.
        /// </summary>
        public static MessageBoxResult? ShowDialog(Window parentWindow, string title, string messageBody, MessageBoxButton buttonType, MessageBoxImage messageLevel)
        {
            MessageForm window = new MessageForm(title, messageBody, buttonType, messageLevel, parentWindow.Width, parentWindow.Height, parentWindow.Left, parentWindow.Top) { Owner = Window.GetWindow(parentWindow) };

            // Focus is requested before ShowDialog, which blocks until the form closes. It targets
            // the first affirmative button of the chosen set.
            window.Focus(buttonType);
            window.ShowDialog();

            return window.Result;
        }

        public MessageForm(string title, string messageBody, MessageBoxButton buttonType, MessageBoxImage messageLevel, double parentWidth, double parentHeight, double parentLeft, double parentTop)
        {
            try
            {
                InitializeComponent();

                // A left-button press anywhere on the form starts a drag, so the window can be
                // moved by pressing on its surface.
                MouseLeftButtonDown += (sender, e) => DragMove();

                // The parent's geometry is only stored here. It is applied in Window_Loaded, where
                // the form's own Width and Height are used to center it.
                ParentWidth = parentWidth;
                ParentHeight = parentHeight;
                ParentLeft = parentLeft;
                ParentTop = parentTop;

                // Resetting first means an empty title keeps the placeholder title, and an
                // unrecognized button type keeps only the OK panel visible.
                InitializeControls();

                if (!string.IsNullOrEmpty(title))
                {
                    TxbTitle.Text = title;
                }

                // A null or empty body is replaced with the BLANK_MSG placeholder instead of
                // leaving the text block blank.
                if (!string.IsNullOrEmpty(messageBody))
                {
                    TxbMessageBody.Text = messageBody;
                }
                else
                {
                    TxbMessageBody.Text = BLANK_MSG;
                }

                // Exactly one of the four button panels ends up visible. The others are collapsed,
                // so they take no layout space.
                switch (buttonType)
                {
                    case MessageBoxButton.OK:
                        {
                            PanelOK.Visibility = Visibility.Visible;
                            PanelOKCancel.Visibility = Visibility.Collapsed;
                            PanelYesNo.Visibility = Visibility.Collapsed;
                            PanelYesNoCancel.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case MessageBoxButton.OKCancel:
                        {
                            PanelOK.Visibility = Visibility.Collapsed;
                            PanelOKCancel.Visibility = Visibility.Visible;
                            PanelYesNo.Visibility = Visibility.Collapsed;
                            PanelYesNoCancel.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case MessageBoxButton.YesNo:
                        {
                            PanelOK.Visibility = Visibility.Collapsed;
                            PanelOKCancel.Visibility = Visibility.Collapsed;
                            PanelYesNo.Visibility = Visibility.Visible;
                            PanelYesNoCancel.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case MessageBoxButton.YesNoCancel:
                        {
                            PanelOK.Visibility = Visibility.Collapsed;
                            PanelOKCancel.Visibility = Visibility.Collapsed;
                            PanelYesNo.Visibility = Visibility.Collapsed;
                            PanelYesNoCancel.Visibility = Visibility.Visible;
                        }
                        break;
                    // Any other value leaves the OK-only layout that InitializeControls set.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                // 例外の再スロー（ 注：呼び出し元にて必ず write-log 操作を行って下さい )
                throw ex;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // For a parent at Left 100 and Width 800 and a 320-wide form, Left becomes 100 +
                // (800 - 320) / 2 = 340. Top is worked out the same way from the heights.
                Left = ParentLeft + ((ParentWidth - this.Width) / 2);
                Top = ParentTop + ((ParentHeight - this.Height) / 2);
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                // 例外の再スロー（ 注：呼び出し元にて必ず write-log 操作を行って下さい )
                throw ex;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Result is set before Close so that ShowDialog can read it after the modal loop
                // returns.
                Result = RESULT_OK;
                Close();
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                // 例外の再スロー（ 注：呼び出し元にて必ず write-log 操作を行って下さい )
                throw ex;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Result = RESULT_CANCEL;
                Close();
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                // 例外の再スロー（ 注：呼び出し元にて必ず write-log 操作を行って下さい )
                throw ex;
            }
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Result = RESULT_YES;
                Close();
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                // 例外の再スロー（ 注：呼び出し元にて必ず write-log 操作を行って下さい )
                throw ex;
            }
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Result = RESULT_NO;
                Close();
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                // 例外の再スロー（ 注：呼び出し元にて必ず write-log 操作を行って下さい )
                throw ex;
            }
        }

        private void InitializeControls()
        {
            // Clears any earlier result and restores the placeholder title, an empty body and the
            // OK-only panel, giving the constructor a known baseline.
            this.Result = null;
            TxbTitle.Text = BLANK_TITLE;
            TxbMessageBody.Text = string.Empty;

            PanelOK.Visibility = Visibility.Visible;
            PanelOKCancel.Visibility = Visibility.Collapsed;
            PanelYesNo.Visibility = Visibility.Collapsed;
            PanelYesNoCancel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Moves keyboard focus to the first button of the visible panel: OK for the OK and
        /// OKCancel sets, Yes for the YesNo and YesNoCancel sets. Other values focus nothing.
        /// </summary>
        private void Focus(MessageBoxButton buttonType)
        {
            switch (buttonType)
            {
                case MessageBoxButton.OK:
                    {
                        BtnOK.Focus();
                    }
                    break;
                case MessageBoxButton.OKCancel:
                    {
                        BtnOC_OK.Focus();
                    }
                    break;
                case MessageBoxButton.YesNo:
                    {
                        BtnYN_Yes.Focus();
                    }
                    break;
                case MessageBoxButton.YesNoCancel:
                    {
                        BtnYNC_Yes.Focus();
                    }
                    break;
                default:
                    {
                    }
                    break;
            }
        }
    }
}
