/*
 * Modal WPF window that collects a non-empty passphrase; callers may retitle it through Configure,
 * show it, and read Password only after the dialog result is true.
 */
using System.Windows;
using System.Windows.Controls;

namespace NClip.Client;

/// <summary>E2E 鍵入力用のパスフレーズダイアログ。</summary>
public partial class E2EPasswordDialog : Window
{
    /// <summary>入力されたパスフレーズ。OK 押下後に読み取る。</summary>
    public string Password { get; private set; } = "";

    public E2EPasswordDialog()
    {
        InitializeComponent();
        // Focus is set on Loaded because the box cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    /// <summary>タイトル・案内文・OK ボタンの文言を呼び出し元の用途に合わせて上書きする。</summary>
    public void Configure(string title, string prompt, string okText)
    {
        Title = title;
        PromptText.Text = prompt;
        OkButton.Content = okText;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An empty entry keeps the dialog open and leaves Password unchanged, so OK never hands
        // back an empty passphrase.
        if (string.IsNullOrEmpty(PasswordBox.Password))
        {
            MessageBox.Show("パスワードを入力してください.", "NClip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Password = PasswordBox.Password;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
