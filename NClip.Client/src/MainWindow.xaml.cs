/*
 * Ties sign-in, the sync service and the settings dialog together. A stored token decides at start
 * between the logged-out view and a ClipboardSyncService built from App.Context; signing in,
 * saving settings or logging out rebuilds or drops that service. Incoming items are filtered on
 * the service's polling thread and only then handed to the UI thread to write the clipboard. The
 * send button reads clipboard text, checks the settings and the size limit, and uploads it as a
 * text payload.
 */
using System.Text;
using System.Windows;
using NClip.Client.Core.Models;
using NClip.Client.Core.Services;

namespace NClip.Client;

/// <summary>常駐ウィンドウ。ログインと同期の開始・停止、クリップボードの送信、設定画面を扱う。</summary>
public partial class MainWindow : Window
{
    private ClipboardSyncService? _sync;

    public MainWindow()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            _sync?.Dispose();
            Application.Current.Shutdown();
        };
        if (string.IsNullOrEmpty(App.Context.AuthStorage.LoadToken()))
            ShowLoggedOut();
        else
            StartSync();
    }

    /// <summary>Creates the sync service anew, so a changed poll interval takes effect.</summary>
    private void StartSync()
    {
        // Disposing the old service first keeps it from polling alongside the new one.
        _sync?.Dispose();
        var context = App.Context;
        // The password goes in as a delegate that reads App.Context.E2EPassword each time it is
        // called. A password unlocked later in settings can therefore reach the service without
        // building it anew.
        _sync = new ClipboardSyncService(context.Api, () => App.Context.E2EPassword,
            TimeSpan.FromSeconds(context.Settings.PollIntervalSeconds), context.PendingUploads);
        _sync.NewClipboardItemReceived += OnNewClipboardItem;
        // The service raises its events from its polling thread.
        _sync.Unauthorized += (_, _) => Dispatcher.BeginInvoke(ShowLoggedOut);
        _sync.SyncError += (_, ex) => Dispatcher.BeginInvoke(() => StatusText.Text = "同期エラー: " + ex.Message);
        _sync.Start();
        LoginButton.Visibility = Visibility.Collapsed;
        StatusText.Text = string.IsNullOrEmpty(context.E2EPassword)
            ? "同期中です。E2E パスワードは設定画面でロック解除してください。"
            : "同期中です。";
    }

    /// <summary>
    /// Also reached from the Unauthorized event. Clearing _sync makes the send button refuse until
    /// the next sign-in.
    /// </summary>
    private void ShowLoggedOut()
    {
        _sync?.Dispose();
        _sync = null;
        LoginButton.Visibility = Visibility.Visible;
        StatusText.Text = "ログインしてください。";
    }

    private void OnNewClipboardItem(object? sender, NewClipboardItemEventArgs e)
    {
        var settings = App.Context.Settings;
        // Only text is written to the clipboard; images, files, folders and unknown payloads are
        // dropped here.
        if (!settings.DownloadEnabled || !settings.SyncText || e.Payload.Type != ClipboardPayloadType.Text)
            return;
        // The ignore list splits on commas, semicolons and spaces and trims each entry, so "abc,
        // def" gives abc and def.
        var ignored = settings.IgnoredRemoteMachineIds.Split([',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (e.Meta.MachineId is not null && ignored.Contains(e.Meta.MachineId))
            return;
        // The bytes are decoded on the polling thread; only the clipboard write and the status
        // change need the UI thread.
        var text = Encoding.UTF8.GetString(e.Data);
        Dispatcher.BeginInvoke(() =>
        {
            // The clipboard can be held open by another program for a moment.
            try
            {
                Clipboard.SetText(text);
                StatusText.Text = "受信しました: " + e.Payload.Preview;
            }
            catch (Exception ex)
            {
                StatusText.Text = "クリップボードに書き込めません: " + ex.Message;
            }
        });
    }

    /// <summary>
    /// This is async void, so failures are caught inside it. The login passes no cancellation token
    /// and waits until the browser brings a token back, with the button disabled meanwhile.
    /// </summary>
    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        LoginButton.IsEnabled = false;
        StatusText.Text = "ブラウザでログインしてください。";
        try
        {
            var token = await App.Context.OAuth.LoginAsync();
            App.Context.AuthStorage.SaveToken(token);
            StartSync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "ログインに失敗しました: " + ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = App.Context.Settings;
        if (_sync is null)
        {
            StatusText.Text = "ログインしてください。";
            return;
        }
        if (!settings.UploadEnabled || !settings.SyncText)
        {
            StatusText.Text = "テキストのアップロードは無効です。";
            return;
        }
        var text = Clipboard.GetText();
        if (string.IsNullOrEmpty(text))
        {
            StatusText.Text = "クリップボードにテキストがありません。";
            return;
        }
        var data = Encoding.UTF8.GetBytes(text);
        // The limit is worked out in bytes with long arithmetic: the default 100 gives
        // 104,857,600, and a large setting cannot overflow int.
        if (data.Length > settings.MaxUploadMegabytes * 1024L * 1024L)
        {
            StatusText.Text = "最大アップロードサイズを超えています。";
            return;
        }
        // OriginalSize is the UTF-8 byte count, not the character count. Preview keeps the first
        // 50 UTF-16 chars.
        var payload = new ClipboardPayload
        {
            Type = ClipboardPayloadType.Text,
            Data = data,
            Preview = text.Length > 50 ? text[..50] : text,
            Metadata = {
                ["ContentType"] = "text/plain; charset=utf-8",
                ["OriginalSize"] = data.Length.ToString(),
            },
        };

        SendButton.IsEnabled = false;
        try
        {
            await _sync.UploadPayloadAsync(payload, "clipboard.txt", App.Context.MachineId, App.Context.HostName);
            StatusText.Text = "送信しました。";
        }
        catch (Exception ex)
        {
            StatusText.Text = "送信に失敗しました: " + ex.Message;
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SettingsWindow { Owner = this };
        if (dlg.ShowDialog() != true) return;
        if (dlg.LogoutRequested)
        {
            App.Context.AuthStorage.ClearToken();
            App.Context.E2EPassword = null;
            ShowLoggedOut();
        }
        else if (_sync is not null)
        {
            // Saved settings rebuild the service only while signed in, so a new poll interval
            // takes effect. While logged out, nothing is started.
            StartSync();
        }
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }
}
