using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace QuaneTia;

/// <summary>Login window.</summary>
public partial class LoginWindow : Window
{
    private readonly bool _autoStart;

    public LoginWindow(bool autoStart = false)
    {
        InitializeComponent();
        _autoStart = autoStart;

        // Fill in the saved ID; the password only when automatic login is on
        var s = App.Settings;
        IdBox.Text = s.MemberId;
        AutoCheck.IsChecked = s.AutoLogin;
        if (s.AutoLogin) PwBox.Password = s.GetPassword() ?? "";

        Loaded += async (_, _) =>
        {
            // On automatic start, update first; the program restarts itself afterwards
            if (_autoStart && (await UpdateFirstAsync())) return;

            if (IdBox.Text.Length == 0) IdBox.Focus(); else PwBox.Focus();
            if (_autoStart && s.AutoLogin && PwBox.Password.Length > 0)
                await TryLoginAsync();
        };
    }

    /// <summary>Downloads and applies a newer version if there is one. Returns true when the program is shutting down.</summary>
    private async Task<bool> UpdateFirstAsync()
    {
        var u = await Updater.CheckAsync();
        if (u == null) return false;

        LoginButton.IsEnabled = false;
        Show(new UserMessage("새 버전 " + u.Version + " 으로 바꾸는 중입니다",
                             "내려받는 중... 끝나면 자동으로 다시 켜집니다."));

        // Progress posts back to the UI thread that created it, so the callback can set MsgDetail
        // directly.
        var prog = new Progress<int>(p => MsgDetail.Text = $"내려받는 중... {p}%  끝나면 자동으로 다시 켜집니다.");
        if (await Updater.DownloadAndApplyAsync(u, prog))
        {
            Application.Current.Shutdown();
            return true;
        }
        // On failure, login can still go on
        LoginButton.IsEnabled = true;
        // Hide the update message so the failed update leaves no stale text.
        MsgBox.Visibility = Visibility.Collapsed;
        return false;
    }

    private async void PwBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await TryLoginAsync();
    }

    private void AutoCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        // Turning it off also clears the saved password
        App.Settings.AutoLogin = false;
        App.Settings.SetPassword(null);
        App.Settings.Save();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await TryLoginAsync();

    private async Task TryLoginAsync()
    {
        // A disabled button means a login or the startup update is running, and a closed window
        // has logged in already: Enter and the automatic login stop here too.
        if (!LoginButton.IsEnabled || !IsVisible) return;
        // Only the ID is trimmed; spaces in the password are kept as typed.
        var id = IdBox.Text.Trim();
        var pw = PwBox.Password;
        if (id.Length == 0 || pw.Length == 0)
        {
            Show(new UserMessage("아이디와 비밀번호를 입력해 주세요"));
            return;
        }

        // Disabling the button blocks a second login while this one is running.
        LoginButton.IsEnabled = false;
        LoginButton.Content = "로그인 중...";
        MsgBox.Visibility = Visibility.Collapsed;

        try
        {
            var res = await App.Api.LoginAsync(id, pw);

            var s = App.Settings;
            s.MemberId = id;
            s.AutoLogin = AutoCheck.IsChecked == true;
            // The password is stored only while automatic login is on; otherwise it is cleared.
            s.SetPassword(s.AutoLogin ? pw : null);
            s.Save();

            // Show the main window before closing this one, so that OnClosed still finds an open
            // window and does not end the program.
            new MainWindow(res, autoConnect: _autoStart && s.ConnectOnStart).Show();
            Close();
        }
        catch (ApiException ex)
        {
            // ApiException must be caught before Exception, or the API message would be shown as a
            // network error.
            Show(Messages.FromApi(ex));
        }
        catch (Exception ex)
        {
            Show(Messages.Network(ex));
        }
        finally
        {
            LoginButton.IsEnabled = true;
            LoginButton.Content = "로그인";
        }
    }

    private void Show(UserMessage m)
    {
        MsgTitle.Text = m.Title;
        MsgDetail.Text = m.Detail;
        // An empty Detail hides the second line of the message.
        MsgDetail.Visibility = m.Detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MsgBox.Visibility = Visibility.Visible;
    }

    private void Join_Click(object sender, RoutedEventArgs e)
        => Open("https://www.member-portal.example/site/member/join_2026.php");

    private void Find_Click(object sender, RoutedEventArgs e)
        => Open("https://www.member-portal.example/site/member/findidpwd.php");

    /// <summary>
    /// UseShellExecute lets the shell open the URL in the default browser.
    /// </summary>
    private static void Open(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // No window left: end the program
        if (Application.Current.Windows.Count == 0)
            Application.Current.Shutdown();
    }
}
