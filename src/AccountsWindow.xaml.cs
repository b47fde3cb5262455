/*
 * Lets the user add and remove extra accounts. An add first logs in with a new LegacyApi, and only
 * on success does it save the account, with its password encrypted, and put the live session into
 * the caller's dictionary. A remove logs that session out and drops the saved entry.
 */
using System.Windows;

namespace QuaneTia;

/// <summary>The extra accounts whose fixed IPs MainWindow lists: add (logged in at once) and remove.</summary>
public partial class AccountsWindow : Window
{
    /// <summary>
    /// The caller's dictionary, keyed by account id and changed in place, so its owner sees the
    /// sessions added or logged out here.
    /// </summary>
    private readonly Dictionary<string, LegacyApi> _apis;

    /// 계정이 바뀌면 MainWindow 가 고정IP 목록을 다시 읽는다
    public bool Changed { get; private set; }

    public AccountsWindow(Dictionary<string, LegacyApi> apis)
    {
        InitializeComponent();
        _apis = apis;
        // The list shown is a copy, so ItemsSource is reassigned after each change.
        AccountList.ItemsSource = App.Settings.ExtraAccounts.ToList();
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var id = IdBox.Text.Trim();
        var pw = PwBox.Password;
        if (id.Length == 0 || pw.Length == 0)
        {
            Show(new UserMessage("아이디와 비밀번호를 입력해 주세요"));
            return;
        }

        // Disabled until the attempt ends, so a second click can't start a second login.
        AddButton.IsEnabled = false;
        MsgBox.Visibility = Visibility.Collapsed;
        try
        {
            var api = new LegacyApi();
            // Logging in before saving keeps wrong credentials out of the settings file: any
            // failure skips every step below.
            await api.LoginAsync(id, pw);
            var acc = new ExtraAccount { Id = id };
            acc.SetPassword(pw);
            var s = App.Settings;
            // Adding an id again replaces its entry, so each id is stored once.
            s.ExtraAccounts.RemoveAll(a => a.Id == id);
            s.ExtraAccounts.Add(acc);
            _apis[id] = api;
            s.Save();
            Changed = true;
            IdBox.Text = "";
            PwBox.Password = "";
            AccountList.ItemsSource = s.ExtraAccounts.ToList();
        }
        catch (ApiException ex) { Show(Messages.FromApi(ex)); }
        catch (Exception ex) { Show(Messages.Network(ex)); }
        finally { AddButton.IsEnabled = true; }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (AccountList.SelectedItem is not ExtraAccount acc) return;
        if (_apis.Remove(acc.Id, out var api)) await api.LogoutAsync();
        // Removal is by reference, which works because the selected item came from a copy of this
        // same list.
        App.Settings.ExtraAccounts.Remove(acc);
        App.Settings.Save();
        Changed = true;
        AccountList.ItemsSource = App.Settings.ExtraAccounts.ToList();
    }

    private void Show(UserMessage m)
    {
        MsgTitle.Text = m.Title;
        MsgDetail.Text = m.Detail;
        MsgDetail.Visibility = m.Detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MsgBox.Visibility = Visibility.Visible;
    }
}
