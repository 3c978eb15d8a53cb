/*
 * Logs the operator in. The fields are filled from ClientSettings, the remembered password through
 * ReadPassword. A login connects to ws://address:port/ws (the form in which the coordinator caches
 * the cluster's endpoints), saves the settings and closes with true, handing over the connection,
 * the credentials and the work area of the monitor this window stands on. Errors stay in the
 * window: an empty field, rejected credentials (UnauthorizedAccessException) or an unreachable
 * server. Started with --autostart it logs in with the remembered credentials, except after
 * "switch user"; a login resume written before an update logs in once with its values. A newer
 * client offered in the login answer is proposed through ClientUpdateWindow; on consent its
 * installer takes over and the window closes without a connection, which shuts the client down.
 */
using System.Globalization;
using System.Windows;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class LoginWindow : Window
{
    private readonly CancellationTokenSource _lifetime = new();
    private ServerConnection? _connection;

    public LoginWindow(bool suppressAutoLogin, ClientLoginResume? loginResume, string loginError = "")
    {
        InitializeComponent();
        // The reason a running session was sent back here (rejected credentials on reconnect).
        if (loginError.Length > 0) ShowError(loginError);
        Settings = ClientSettings.Load();
        AddressBox.Text = loginResume?.ServerAddress ?? Settings.ServerAddress;
        var port = loginResume?.ServerPort ?? Settings.ServerPort;
        PortBox.Text = port > 0 ? port.ToString(CultureInfo.InvariantCulture) : string.Empty;
        UsernameBox.Text = loginResume?.Username ?? Settings.Username;
        PasswordInput.Password = loginResume?.Password ?? Settings.ReadPassword();
        RememberBox.IsChecked = Settings.RememberPassword;
        var autoLogin = loginResume is not null ||
            !suppressAutoLogin && PasswordInput.Password.Length > 0 &&
            Environment.GetCommandLineArgs().Contains("--autostart", StringComparer.OrdinalIgnoreCase);
        Loaded += async (_, _) =>
        {
            if (autoLogin) await LoginAsync();
        };
    }

    public ServerConnection? Connection { get; private set; }
    public ClientSettings Settings { get; }
    public string Endpoint { get; private set; } = string.Empty;
    public string Username { get; private set; } = string.Empty;
    public string Password { get; private set; } = string.Empty;
    public ScreenWorkArea TargetWorkArea { get; private set; } = null!;

    private async void Login_Click(object sender, RoutedEventArgs e) => await LoginAsync();

    private async Task LoginAsync()
    {
        var address = AddressBox.Text.Trim();
        var username = UsernameBox.Text.Trim();
        var password = PasswordInput.Password;
        if (address.Length == 0 || PortBox.Text.Trim().Length == 0 || username.Length == 0 || password.Length == 0)
        {
            ShowError("Заполните адрес и порт сервера, имя пользователя и пароль.");
            return;
        }
        if (!int.TryParse(PortBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
            port is < 1 or > 65535)
        {
            ShowError("Порт сервера — число от 1 до 65535.");
            return;
        }
        string endpoint;
        try { endpoint = new UriBuilder("ws", address, port, "ws").Uri.ToString(); }
        catch (UriFormatException)
        {
            ShowError("Неверный адрес сервера.");
            return;
        }

        SetBusy("Подключение к серверу…");
        _connection ??= new ServerConnection(Settings.ClientInstanceId);
        try
        {
            // As in the reconnect loop, a server that does not answer within 20 s counts as unreachable.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await _connection.ConnectAsync(endpoint, username, password, timeout.Token);
        }
        catch (Exception ex)
        {
            if (_lifetime.IsCancellationRequested) return;
            if (ex is UnauthorizedAccessException)
            {
                ShowError(ex.Message);
                return;
            }
            ClientDiagnostics.Write("login-connect", $"endpoint={endpoint}; {ex}");
            ShowError($"Сервер {address}:{port} недоступен.");
            return;
        }

        Settings.ServerAddress = address;
        Settings.ServerPort = port;
        Settings.Username = username;
        Settings.RememberPassword = RememberBox.IsChecked == true;
        Settings.Save(password);
        var updating = _connection.OfferedClientUpdate is { } update && ClientUpdateService.IsNewer(update) &&
            await InstallUpdateAsync(update, new ClientLoginResume(address, port, username, password,
                DateTimeOffset.UtcNow.AddMinutes(10)));
        if (_lifetime.IsCancellationRequested) return;
        if (updating)
        {
            Close();
            return;
        }
        Connection = _connection;
        Endpoint = endpoint;
        Username = username;
        Password = password;
        TargetWorkArea = ScreenWorkArea.FromWindow(this);
        DialogResult = true;
    }

    /// <summary>True when the installer was started; a refusal or a failed download keeps the login going.</summary>
    private async Task<bool> InstallUpdateAsync(ClientUpdateDescriptor update, ClientLoginResume resume)
    {
        if (new ClientUpdateWindow(update) { Owner = this }.ShowDialog() != true) return false;
        SetBusy("Загрузка обновления…");
        try
        {
            var installer = await _connection!.DownloadClientUpdateAsync();
            ClientUpdateService.LaunchInstaller(installer, update, resume);
            return true;
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Write("login-client-update", ex);
            return false;
        }
    }

    private void SetBusy(string status)
    {
        FieldsPanel.IsEnabled = LoginButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        StatusText.Text = status;
        StatusText.Visibility = Visibility.Visible;
    }

    private void ShowError(string message)
    {
        FieldsPanel.IsEnabled = LoginButton.IsEnabled = true;
        StatusText.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    protected override void OnClosed(EventArgs e)
    {
        // A connection that was not handed over (cancel, update) is closed with the window.
        _lifetime.Cancel();
        if (Connection is null && _connection is not null) _ = _connection.DisposeAsync().AsTask();
        base.OnClosed(e);
    }
}
