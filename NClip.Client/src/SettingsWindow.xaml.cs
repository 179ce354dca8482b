/*
 * Modal settings dialog. On load it fills the controls from the autostart registry value and
 * App.Context.Settings, then fetches the server's E2E password record. Save checks the two numeric
 * fields, applies autostart, copies every control back into the shared settings and persists them.
 * The E2E section redraws from the last fetched record in _e2eInfo plus the password held in
 * App.Context, so setting or unlocking updates both and then redraws. Logout and Save both close
 * with DialogResult true; LogoutRequested tells them apart.
 */
using System.IO;
using System.Windows;
using NClip.Client.Core.Models;
using NClip.Client.Core.Services;
using NClip.Client.Services;

namespace NClip.Client;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Set only by LogoutButton_Click, so a true DialogResult with this still false means Save.
    /// </summary>
    public bool LogoutRequested { get; private set; }

    /// <summary>
    /// Null until a fetch succeeds.
    /// </summary>
    private E2EPasswordInfo? _e2eInfo;

    public SettingsWindow()
    {
        InitializeComponent();
        // The E2E fetch is awaited after the window appears, so the status label keeps its XAML
        // default until the server answers.
        Loaded += async (_, _) => await LoadCurrentAsync();
    }

    private async Task LoadCurrentAsync()
    {
        // If reading autostart throws, the box shows unchecked and is disabled for this session.
        try { AutoStartCheck.IsChecked = AutoStartService.IsEnabled(); }
        catch { AutoStartCheck.IsChecked = false; AutoStartCheck.IsEnabled = false; }

        var settings = App.Context.Settings;
        PollIntervalBox.Text = settings.PollIntervalSeconds.ToString();
        UploadEnabledCheck.IsChecked = settings.UploadEnabled;
        DownloadEnabledCheck.IsChecked = settings.DownloadEnabled;
        SyncTextCheck.IsChecked = settings.SyncText;
        SyncHtmlCheck.IsChecked = settings.SyncHtml;
        SyncImagesCheck.IsChecked = settings.SyncImages;
        SyncFilesCheck.IsChecked = settings.SyncFiles;
        MaxUploadMegabytesBox.Text = settings.MaxUploadMegabytes.ToString();
        ExcludedExtensionsBox.Text = settings.ExcludedFileExtensions;
        IgnoredRemoteMachineIdsBox.Text = settings.IgnoredRemoteMachineIds;

        // E2E 状態を取得
        await LoadE2EStatusAsync();
    }

    // ---------- E2E password UI ----------

    private async Task LoadE2EStatusAsync()
    {
        try
        {
            // On failure both E2E buttons are disabled, so retrying means reopening the dialog.
            _e2eInfo = await App.Context.Api.GetE2EPasswordAsync();
            UpdateE2EStatus();
        }
        catch (Exception ex)
        {
            E2EStatusLabel.Text = "E2E 状態を取得できません: " + ex.Message;
            UnlockE2EButton.IsEnabled = false;
            SetE2EButton.IsEnabled = false;
        }
    }

    private void UpdateE2EStatus()
    {
        // Null info counts as unset. The three states are unset, set but locked, and unlocked.
        if (_e2eInfo?.IsSet != true)
        {
            E2EStatusLabel.Text = "未設定です。同期を開始するには E2E パスワードを設定してください。";
            UnlockE2EButton.Visibility = Visibility.Collapsed;
            SetE2EButton.Content = "パスワードを設定";
        }
        else
        {
            SetE2EButton.Content = "パスワードを変更";
            UnlockE2EButton.Visibility = Visibility.Visible;
            // Unlocked just means a non-empty password is held in memory; it is not checked again
            // here.
            if (!string.IsNullOrEmpty(App.Context.E2EPassword))
            {
                E2EStatusLabel.Text = "ロック解除済みです。クリップボードは暗号化して同期されます。";
                UnlockE2EButton.IsEnabled = false;
            }
            else
            {
                E2EStatusLabel.Text = "設定済みです。同期を開始するにはロック解除してください。";
                UnlockE2EButton.IsEnabled = true;
            }
        }
    }

    private async void SetE2EButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new E2EPasswordDialog { Owner = this };
        dlg.Configure("E2E パスワード設定", "クリップボードを暗号化するパスワードを入力してください。", "保存");
        if (dlg.ShowDialog() != true) return;

        SetE2EButton.IsEnabled = false;
        try
        {
            // Salt and verifier are derived locally and only they are sent. The password is kept
            // in memory only after the server accepts them.
            var p = E2EPasswordService.Create(dlg.Password);
            await App.Context.Api.SetE2EPasswordAsync(p.Salt, p.Verifier);
            App.Context.E2EPassword = dlg.Password;
            // Refetching makes _e2eInfo match what the server now stores.
            _e2eInfo = await App.Context.Api.GetE2EPasswordAsync();
            UpdateE2EStatus();
            MessageBox.Show("E2E パスワードを更新しました。", "NClip", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("更新に失敗しました: " + ex.Message, "NClip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The button is enabled again even after an error, so the user can retry.
            SetE2EButton.IsEnabled = true;
        }
    }

    private async void UnlockE2EButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new E2EPasswordDialog { Owner = this };
        dlg.Configure("E2E ロック解除", "同期を開始するため、E2E パスワードを入力してください。", "解除");
        if (dlg.ShowDialog() != true) return;

        UnlockE2EButton.IsEnabled = false;
        try
        {
            // Uses the cached record and fetches only when none is cached.
            var info = _e2eInfo ?? await App.Context.Api.GetE2EPasswordAsync();
            if (!TryVerifyPassword(info, dlg.Password))
            {
                MessageBox.Show("パスワードが違います。", "NClip", MessageBoxButton.OK, MessageBoxImage.Warning);
                // On a wrong password this returns early, and the finally block still redraws the
                // status, which enables the button again.
                return;
            }
            App.Context.E2EPassword = dlg.Password;
            _e2eInfo = info;
            UpdateE2EStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show("ロック解除に失敗しました: " + ex.Message, "NClip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The Unlock button was disabled above, so it is restored on every path. After a
            // successful unlock it stays disabled because a password is now held.
            UpdateE2EStatus();
        }
    }

    private static bool TryVerifyPassword(E2EPasswordInfo info, string password)
    {
        // A missing salt or verifier counts as a mismatch, not an error.
        if (!info.IsSet || string.IsNullOrEmpty(info.SaltB64) || string.IsNullOrEmpty(info.VerifierB64))
            return false;
        // Malformed Base64 throws FormatException, which the caller reports as an unlock failure.
        var salt = Convert.FromBase64String(info.SaltB64);
        var expected = Convert.FromBase64String(info.VerifierB64);
        return E2EPasswordService.Verify(password, salt, expected);
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "ログアウトすると同期が止まります. よろしいですか?",
            "NClip",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.OK)
            return;

        // DialogResult=true で Save_Click と同形のクローズ動線を通しつつ
        // LogoutRequested=true を立てる
        LogoutRequested = true;
        DialogResult = true;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Poll interval must be an integer from 5 to 120 inclusive. For example "4" or "abc" shows
        // the message and keeps the dialog open with nothing saved.
        if (!int.TryParse(PollIntervalBox.Text, out var pollInterval) || pollInterval < 5 || pollInterval > 120)
        {
            MessageBox.Show("ポーリング間隔は 5 から 120 秒で指定してください。", "NClip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Zero is accepted; the range is 0 to 1024 inclusive.
        if (!int.TryParse(MaxUploadMegabytesBox.Text, out var maxUploadMegabytes) || maxUploadMegabytes < 0 || maxUploadMegabytes > 1024)
        {
            MessageBox.Show("最大アップロードサイズは 0 から 1024 MB で指定してください。", "NClip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A failure here only warns. The other settings are still saved and the dialog still
        // closes.
        try { AutoStartService.SetEnabled(AutoStartCheck.IsChecked == true); }
        catch (Exception ex)
        {
            MessageBox.Show("自動起動の設定に失敗しました: " + ex.Message, "NClip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The shared instance is changed in place, then Save persists it.
        var settings = App.Context.Settings;
        settings.PollIntervalSeconds = pollInterval;
        settings.UploadEnabled = UploadEnabledCheck.IsChecked == true;
        settings.DownloadEnabled = DownloadEnabledCheck.IsChecked == true;
        settings.SyncText = SyncTextCheck.IsChecked == true;
        settings.SyncHtml = SyncHtmlCheck.IsChecked == true;
        settings.SyncImages = SyncImagesCheck.IsChecked == true;
        settings.SyncFiles = SyncFilesCheck.IsChecked == true;
        settings.MaxUploadMegabytes = maxUploadMegabytes;
        // Both lists are stored as trimmed text without further parsing.
        settings.ExcludedFileExtensions = ExcludedExtensionsBox.Text.Trim();
        settings.IgnoredRemoteMachineIds = IgnoredRemoteMachineIdsBox.Text.Trim();
        settings.Save();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel saves nothing here, but an E2E change made earlier in this dialog has already
        // reached the server and stays.
        DialogResult = false;
        Close();
    }
}
