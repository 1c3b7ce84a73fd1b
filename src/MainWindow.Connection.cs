/*
 * Manages the IRC connection for the main window, and also holds a small prompt that asks for an
 * account and a confirmed new password. ConnectAsync closes any earlier link, opens TCP with
 * optional TLS, wraps the stream in UTF-8 line reader and writer, resets per-session state, sends
 * NICK and USER, and starts ReadLoopAsync off the UI thread. The read loop passes each line to the
 * UI thread through the Dispatcher. When the loop ends, it tells a dropped link apart from one
 * this side cancelled by using the attempt's own token. Only a dropped link leads to
 * ScheduleReconnect, which retries every five seconds until a link is up.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dIRC;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null if the dialog is cancelled, the account is blank, or the password is empty or
    /// differs from its confirmation; otherwise returns the trimmed account and the password as
    /// typed.
    /// </summary>
    private (string Account, string Password)? PromptAccountAndNewPassword(string title, string? initialAccount = null)
    {
        var dialog = DialogWindow(title, 420, 250, ResizeMode.NoResize);
        dialog.Owner = this;

        var grid = NewFormGrid(4, 105);
        var accountBox = AddField(grid, 0, "Account:", initialAccount);
        var passwordBox = AddPasswordField(grid, 1, "Password:");
        var confirmBox = AddPasswordField(grid, 2, "Confirm:");

        var buttons = DialogButtons(dialog, "OK");
        Grid.SetRow(buttons, 3);
        Grid.SetColumnSpan(buttons, 2);
        grid.Children.Add(buttons);

        dialog.Content = grid;
        accountBox.SelectAll();
        accountBox.Focus();

        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(accountBox.Text))
            return null;

        // An empty password gets the same mismatch warning as a differing confirmation.
        if (passwordBox.Password.Length == 0 || passwordBox.Password != confirmBox.Password)
        {
            MessageBox.Show(this, "Passwords do not match.", "dIRC", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        return (accountBox.Text.Trim(), passwordBox.Password);
    }

    private async Task ConnectAsync()
    {
        // This attempt's own source: DisconnectInternal cancels it when this side ends the attempt.
        CancellationTokenSource? cts = null;
        try
        {
            DisconnectInternal();
            // Cleared after the teardown so the new link counts as not ended by the user, which
            // lets its read loop reconnect it.
            _manualDisconnect = false;

            StatusText.Text = $"Connecting to {_settings.Server}...";
            Append("Status", $"*** Connecting to {_settings.Server}", Brushes.Green);

            // The local copy lets the catch block check this attempt's own cancellation even after
            // _cts points to a newer attempt.
            _cts = cts = new CancellationTokenSource();
            _tcp = new TcpClient { NoDelay = true };

            await _tcp.ConnectAsync(_settings.Server, _settings.Port, _cts.Token);

            _netStream = _tcp.GetStream();

            if (_settings.UseTls)
            {
                // Because the inner stream is not left open, disposing the SslStream also closes
                // the network stream.
                var ssl = new SslStream(_netStream, leaveInnerStreamOpen: false);

                // Only TLS 1.2 and 1.3 are offered, the server name is used for certificate
                // matching, and revocation is not checked.
                await ssl.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions
                    {
                        TargetHost = _settings.Server,
                        EnabledSslProtocols =
                            System.Security.Authentication.SslProtocols.Tls12 |
                            System.Security.Authentication.SslProtocols.Tls13,
                        CertificateRevocationCheckMode =
                            System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck
                    },
                    _cts.Token);

                _netStream = ssl;
            }

            // Both use leaveOpen, so disposing them does not close the shared stream; CRLF line
            // endings and AutoFlush send each command as a complete IRC line.
            _reader = new StreamReader(_netStream, Encoding.UTF8, false, 4096, leaveOpen: true);
            _writer = new StreamWriter(_netStream, new UTF8Encoding(false), 4096, leaveOpen: true)
            {
                NewLine = "\r\n",
                AutoFlush = true
            };

            // Nick and registration state are reset before NICK is sent, so nick handling for this
            // session starts from the configured nick.
            _connected = true;
            _registeredSession = false;
            _requestedNick = _settings.Nick;
            _currentNick = _settings.Nick;
            _triedAlternateNick = false;
            _requestedNamesX = false;
            _requestedUhNames = false;
            _loggedInAccount = null;

            SendRaw($"NICK {_currentNick}");
            // An empty real name is sent as "dIRC User".
            SendRaw($"USER {SafeToken(_settings.UserName, "dirc")} 0 * :{(_settings.RealName.Length == 0 ? "dIRC User" : _settings.RealName)}");

            // The task is not awaited; ReadLoopAsync catches its own errors and reports them on
            // the UI thread.
            _ = Task.Run(() => ReadLoopAsync(_cts.Token));
        }
        catch (Exception ex)
        {
            // A cancelled attempt was already torn down, and the fields may hold a newer link.
            if (cts?.IsCancellationRequested == true)
                return;

            Append("Status", $"*** Connection failed: {ex.Message}", Brushes.DarkRed);
            StatusText.Text = "Disconnected";
            DisconnectInternal();
        }
    }

    private async Task ReadLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && _reader is not null)
            {
                var line = await _reader.ReadLineAsync(token);
                // A null line means the server closed the stream, which ends the loop normally.
                if (line is null)
                    break;

                // Awaiting the dispatcher call handles lines one at a time and in the order they
                // arrived.
                await Dispatcher.InvokeAsync(() => HandleIrcLine(line));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                Append("Status", $"*** Connection lost: {ex.Message}", Brushes.DarkRed);
            });
        }
        finally
        {
            // A cancelled token means this side ended the link and DisconnectInternal already tore
            // it down, so no reconnect follows.
            var shouldReconnect = !_manualDisconnect && _settings.AutoReconnect && !token.IsCancellationRequested;

            await Dispatcher.InvokeAsync(() =>
            {
                // Checked on the UI thread: once this side has cancelled the loop's token, the
                // fields may already hold a new link from ConnectAsync, which must stay up.
                if (token.IsCancellationRequested)
                    return;

                if (shouldReconnect)
                {
                    // For example, open windows "#dev", "#DEV" and "alice" give a rejoin list of
                    // just "#dev", because private windows are skipped and duplicates are compared
                    // without regard to case.
                    _pendingRejoinChannels.Clear();
                    _pendingRejoinChannels.AddRange(
                        _mdiWindows.Keys
                            .Where(x => x.StartsWith('#'))
                            .Distinct(StringComparer.OrdinalIgnoreCase));
                }

                DisconnectInternal();
                StatusText.Text = "Disconnected";
            });

            if (shouldReconnect)
                await Dispatcher.InvokeAsync(ScheduleReconnect);
        }
    }

    /// <summary>
    /// The _reconnecting flag prevents two delays from running at once.
    /// </summary>
    private async void ScheduleReconnect()
    {
        if (_reconnecting || _manualDisconnect || !_settings.AutoReconnect)
            return;

        _reconnecting = true;
        Append("Status", "*** Reconnecting in 5 seconds...", Brushes.DarkRed);

        await Task.Delay(5000);

        // Checked again after the delay, because the user may have disconnected or a link may have
        // come up in the meantime.
        if (!_manualDisconnect && !_connected)
            await ConnectAsync();

        _reconnecting = false;

        // A failed attempt starts no read loop to schedule the next one, so it is scheduled here.
        // A non-null _cts means a newer attempt is under way.
        if (!_connected && _cts is null)
            ScheduleReconnect();
    }
}
