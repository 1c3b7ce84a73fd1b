/*
 * Builds the main window's root-admin dialog, window menu, about box and connection form. Admin
 * buttons lead either straight to AdminSend or to small prompt methods that build a NickServ,
 * ChanServ or raw command and then call AdminSend. AdminSend refuses to send unless
 * _isServerRootAdmin is set, and switches the view to Status after sending. RequireConnected gates
 * on _connected and writes a red Status line when it fails. ShowConnectDialog writes validated
 * form values back into _settings, and into the current nickname only while disconnected.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FormsColor = System.Drawing.Color;

namespace dIRC;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens only when connected and already flagged as root admin. The dialog is modal and owned
    /// by the main window, so it stays on top of it and blocks it until closed.
    /// </summary>
    private void ShowServerRootAdminDialog()
    {
        if (!RequireConnected()) return;
        if (!_isServerRootAdmin) return;

        var win = DialogWindow("Branebex Server Root Admin", 500, 505);
        win.Owner = this;
        var panel = new StackPanel { Margin = new Thickness(12) };

        var status = new Border
        {
            Background = _isServerRootAdmin ? Brushes.Honeydew : Brushes.WhiteSmoke,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock
            {
                Text = _isServerRootAdmin ? "ROOT ADMIN ACTIVE - full server-admin capabilities" : "Root Admin is not active on this IRC session.",
                FontFamily = new FontFamily("Tahoma"),
                FontSize = 11,
                FontWeight = FontWeights.Bold
            }
        };
        panel.Children.Add(status);

        // The login button requests OPER and then closes this dialog. Reopening the dialog
        // rebuilds every control from the current _isServerRootAdmin, so no control is updated in
        // place.
        var authButton = new Button { Content = _isServerRootAdmin ? "Re-authenticate / OPER..." : "Login as Server Root Admin...", Height = 28, Margin = new Thickness(0, 0, 0, 10) };
        authButton.Click += (_, _) => { LoginServerRootAdmin(); win.Close(); };
        panel.Children.Add(authButton);

        panel.Children.Add(AdminSectionTitle("Accounts"));
        // Every action here ends in AdminSend, directly or through a prompt method, so the
        // root-admin check is repeated at the moment each command is sent.
        panel.Children.Add(AdminButtonRow(
            ("List Registered Accounts", () => AdminSend("PRIVMSG NickServ :LIST *")),
            ("Account Info...", AdminAccountInfo)));
        panel.Children.Add(AdminButtonRow(
            ("Reset Password...", AdminResetAccountPassword),
            ("Suspend Account...", AdminSuspendAccount),
            ("Unsuspend Account...", AdminUnsuspendAccount)));

        panel.Children.Add(AdminSectionTitle("Channels / Server"));
        panel.Children.Add(AdminButtonRow(
            ("List Registered Channels", () => AdminSend("PRIVMSG ChanServ :LIST")),
            ("Channel Info...", AdminChannelInfo),
            ("Force Join...", AdminForceJoin)));
        // REHASH and MOTD go to the server as raw commands; the other actions in this dialog are
        // PRIVMSG text sent to the services.
        panel.Children.Add(AdminButtonRow(
            ("Rehash Server", () => AdminSend("REHASH")),
            ("Suspensions List", () => AdminSend("PRIVMSG NickServ :LIST * SUSPENDED")),
            ("Server MOTD", () => AdminSend("MOTD"))));

        var note = new TextBlock
        {
            Text = "Admin actions are sent as normal IRC operator/service commands. dIRC never stores the OPER password.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            FontFamily = new FontFamily("Tahoma"),
            FontSize = 11,
            Margin = new Thickness(0, 12, 0, 0)
        };
        panel.Children.Add(note);

        // IsCancel lets Escape close the dialog as well as a click.
        var close = new Button { Content = "Close", Width = 90, Height = 26, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), IsCancel = true };
        close.Click += (_, _) => win.Close();
        panel.Children.Add(close);

        win.Content = panel;
        win.ShowDialog();
    }

    private TextBlock AdminSectionTitle(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Tahoma"),
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 5, 0, 4)
    };

    /// <summary>
    /// Lays out the (caption, action) pairs left to right as fixed 145-wide buttons with a 6 right
    /// margin. A row of three therefore takes 3 × 151 = 453, which fits the 476 left inside the
    /// 500-wide window after the 12 margins. Enabled state is read from _isServerRootAdmin once, at
    /// build time.
    /// </summary>
    private StackPanel AdminButtonRow(params (string Text, Action Action)[] actions)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
        foreach (var action in actions)
        {
            var button = new Button { Content = action.Text, Width = 145, Height = 28, Margin = new Thickness(0, 0, 6, 0), IsEnabled = _isServerRootAdmin };
            // A foreach variable is fresh on each iteration, so each button's closure calls its
            // own action rather than the last one.
            button.Click += (_, _) => action.Action();
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Sends OPER with only the name and no password argument, then logs a Status note about
    /// authentication for the identified account. This method does not set _isServerRootAdmin
    /// itself.
    /// </summary>
    private void LoginServerRootAdmin()
    {
        if (!RequireConnected()) return;
        SendIfConnected("OPER admin");
        Append("Status", "*** IRC Administrator authentication requested for the identified account.", Brushes.DarkBlue);
        SwitchTarget("Status");
    }

    /// <summary>
    /// Every admin command passes through this gate. When the flag is off it shows a modal warning
    /// and sends nothing; it does not recheck the connection.
    /// </summary>
    private void AdminSend(string raw)
    {
        if (!_isServerRootAdmin)
        {
            MessageBox.Show(this, "Login as Server Root Admin first.", "dIRC", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SendIfConnected(raw);
        SwitchTarget("Status");
    }

    private void AdminAccountInfo()
    {
        // Prompt may return null when cancelled; IsNullOrWhiteSpace covers both null and blank
        // input before anything is sent.
        var account = Prompt("Account Info", "Account / nickname:");
        if (string.IsNullOrWhiteSpace(account)) return;
        AdminSend("PRIVMSG NickServ :INFO " + account.Trim());
    }

    private void AdminChannelInfo()
    {
        // Suggests the active target when it is a channel, otherwise "#general". The ?. guards
        // against a null result from a cancelled prompt, and a bare name gains a leading '#', so
        // "help" becomes "#help".
        var channel = Prompt("Channel Info", "Channel:", _activeTarget.StartsWith('#') ? _activeTarget : "#general")?.Trim();
        if (string.IsNullOrWhiteSpace(channel)) return;
        if (!channel.StartsWith('#')) channel = "#" + channel;
        AdminSend("PRIVMSG ChanServ :INFO " + channel);
    }

    /// <summary>
    /// Sends nothing to the server. It only logs a red Status line telling the user to register the
    /// nickname normally, then shows Status.
    /// </summary>
    private void AdminCreateAccount()
    {
        Append("Status", "*** Anope does not expose SAREGISTER on this server. Register the nickname normally with /NickServ REGISTER.", Brushes.DarkRed);
        SwitchTarget("Status");
    }

    private void AdminResetAccountPassword()
    {
        // The helper returns a nullable pair, and null means the user backed out. The new password
        // travels inside the PRIVMSG text as typed.
        var result = PromptAccountAndNewPassword("Reset Account Password");
        if (result == null) return;
        AdminSend($"PRIVMSG NickServ :SASET PASSWORD {result.Value.Account} {result.Value.Password}");
    }

    private void AdminSuspendAccount()
    {
        // Uses a three-row form: the account, a reason prefilled with a default, and the button
        // row.
        var win = DialogWindow("Suspend Account", 430, 220);
        win.Owner = this;
        var grid = NewFormGrid(3);
        var account = AddField(grid, 0, "Account:", "");
        var reason = AddField(grid, 1, "Reason:", "Administrative action");
        var buttons = DialogButtons(win, "Suspend");
        Grid.SetRow(buttons, 2); Grid.SetColumnSpan(buttons, 2); grid.Children.Add(buttons);
        win.Content = grid;
        // Focus is set before ShowDialog so the account box has the keyboard when the window
        // appears.
        account.Focus();
        // Any result other than an explicit true, or a blank account, abandons the action. The
        // reason is optional: a blank reason yields "SUSPEND bob", while "spam" yields "SUSPEND
        // bob spam".
        if (win.ShowDialog() != true || string.IsNullOrWhiteSpace(account.Text)) return;
        AdminSend("PRIVMSG NickServ :SUSPEND " + account.Text.Trim() + (string.IsNullOrWhiteSpace(reason.Text) ? "" : " " + reason.Text.Trim()));
    }

    private void AdminUnsuspendAccount()
    {
        var account = Prompt("Unsuspend Account", "Account:");
        if (string.IsNullOrWhiteSpace(account)) return;
        AdminSend("PRIVMSG NickServ :UNSUSPEND " + account.Trim());
    }

    private void AdminForceJoin()
    {
        // The channel field defaults the same way as in AdminChannelInfo. Both fields must be
        // non-blank, and "lobby" is normalised to "#lobby" before the raw SAJOIN is sent.
        var win = DialogWindow("Force Join", 420, 220);
        win.Owner = this;
        var grid = NewFormGrid(3);
        var nick = AddField(grid, 0, "Nickname:", "");
        var channel = AddField(grid, 1, "Channel:", _activeTarget.StartsWith('#') ? _activeTarget : "#general");
        var buttons = DialogButtons(win, "Join");
        Grid.SetRow(buttons, 2); Grid.SetColumnSpan(buttons, 2); grid.Children.Add(buttons);
        win.Content = grid;
        nick.Focus();
        if (win.ShowDialog() != true || string.IsNullOrWhiteSpace(nick.Text) || string.IsNullOrWhiteSpace(channel.Text)) return;
        var chan = channel.Text.Trim();
        if (!chan.StartsWith('#')) chan = "#" + chan;
        AdminSend("SAJOIN " + nick.Text.Trim() + " " + chan);
    }

    /// <summary>
    /// Returns true when connected. Otherwise it logs "Connect first." to Status, switches there
    /// and returns false, so callers only need to return early.
    /// </summary>
    private bool RequireConnected()
    {
        if (_connected) return true;
        Append("Status", "*** Connect first.", Brushes.DarkRed);
        SwitchTarget("Status");
        return false;
    }

    /// <summary>
    /// Checks only the connection, not the root-admin flag, and sends through SendRaw rather than
    /// SendIfConnected.
    /// </summary>
    private void SendServiceCommand(string service, string command)
    {
        if (!RequireConnected()) return;
        SendRaw("PRIVMSG " + service + " :" + command);
    }

    /// <summary>
    /// Builds a fresh context menu on each click: four actions on the active target, then one
    /// numbered, checkable entry per known target.
    /// </summary>
    private void WindowMenu_Click(object sender, RoutedEventArgs e)
    {
        var menu = NewContextMenu();

        AddMenu(menu, "Restore", (_, _) =>
        {
            // Restore un-maximises first when needed, then makes the frame visible and raises it;
            // targets without an MDI window are ignored.
            if (_mdiWindows.TryGetValue(_activeTarget, out var win))
            {
                if (win.Maximized) ToggleTargetMax(_activeTarget);
                win.Frame.Visible = true;
                win.Frame.BringToFront();
            }
        });
        AddMenu(menu, "Minimize", (_, _) => MinimizeTargetWindow(_activeTarget));
        AddMenu(menu, "Maximize / Restore", (_, _) => ToggleTargetMax(_activeTarget));
        AddMenu(menu, "Close", (_, _) => CloseTargetWindow(_activeTarget));
        menu.Items.Add(new Separator());

        int i = 1;
        // ToArray takes a snapshot of the keys. Entries read "1 Status", "2 #general" and so on,
        // and the current target is ticked using a case-insensitive match.
        foreach (var target in _switchButtons.Keys.ToArray())
        {
            var item = new MenuItem
            {
                Header = $"{i++} {target}",
                IsChecked = _activeTarget.Equals(target, StringComparison.OrdinalIgnoreCase),
                IsCheckable = true
            };
            item.Click += (_, _) => SwitchTarget(target);
            menu.Items.Add(item);
        }

        OpenMenu(sender, menu);
    }

    private void HelpMenu_Click(object sender, RoutedEventArgs e)
    {
        ShowAboutDialog();
    }

    /// <summary>
    /// Uses two grid rows: content takes the remaining height (star) and the button bar sizes to
    /// fit (Auto), so the bar stays pinned to the bottom.
    /// </summary>
    private void ShowAboutDialog()
    {
        var win = DialogWindow("About dIRC", 430, 475);

        var root = new Grid { Margin = new Thickness(0) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var content = new StackPanel
        {
            Margin = new Thickness(24, 16, 24, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The pack URI loads the logo from the application's own resources; Uniform stretch keeps
        // its aspect ratio within 138×138.
        var logo = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/dirc-logo.png", UriKind.Absolute)),
            Width = 138,
            Height = 138,
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        content.Children.Add(logo);

        content.Children.Add(new TextBlock
        {
            Text = "dIRC",
            FontFamily = new FontFamily("Tahoma"),
            FontSize = 21,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 5)
        });

        content.Children.Add(new TextBlock
        {
            Text = "Classic IRC client for the Branebex IRC Network.",
            FontFamily = new FontFamily("Tahoma"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        });

        content.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(172, 168, 153)),
            Margin = new Thickness(18, 0, 18, 12)
        });

        content.Children.Add(new TextBlock
        {
            Text = "Designed by Branebex\nJordan Avery",
            FontFamily = new FontFamily("Tahoma"),
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // IsDefault is false here so that Enter goes to the OK button instead.
        var officialButton = new Button
        {
            Content = "Official Website",
            Width = 132,
            Height = 27,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
            IsDefault = false
        };
        officialButton.Click += (_, _) => OpenOfficialWebsite();
        content.Children.Add(officialButton);

        var link = new TextBlock
        {
            Text = "www.branebex.example",
            FontFamily = new FontFamily("Tahoma"),
            FontSize = 11,
            Foreground = Brushes.Navy,
            TextDecorations = TextDecorations.Underline,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // The link text opens the website the same way as the button, on left mouse release.
        link.MouseLeftButtonUp += (_, _) => OpenOfficialWebsite();
        content.Children.Add(link);

        content.Children.Add(new TextBlock
        {
            Text = "Official download: branebex.example/dirc\nOnly trust downloads from the official Branebex website.",
            FontFamily = new FontFamily("Tahoma"),
            FontSize = 10.5,
            Foreground = Brushes.DimGray,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });

        Grid.SetRow(content, 0);
        root.Children.Add(content);

        var bottom = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(236, 233, 216)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(10, 8, 10, 9)
        };

        // OK is both default and cancel, so Enter and Escape both close the box.
        var ok = new Button
        {
            Content = "OK",
            Width = 78,
            Height = 25,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true,
            IsCancel = true
        };
        ok.Click += (_, _) => win.Close();
        bottom.Child = ok;
        Grid.SetRow(bottom, 1);
        root.Children.Add(bottom);

        win.Content = root;
        win.ShowDialog();
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the address in the default browser; on .NET
    /// Core and later a URL cannot be started without it.
    /// </summary>
    private void OpenOfficialWebsite()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.branebex.example",
                UseShellExecute = true
            });
        }
        catch
        {
            // Any failure to launch is caught and reported in an informational box rather than
            // being raised.
            MessageBox.Show(this, "Unable to open the website.", "dIRC", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Gives all context menus the same Tahoma 11 styling.
    /// </summary>
    private static ContextMenu NewContextMenu()
    {
        var menu = new ContextMenu();
        menu.FontFamily = new FontFamily("Tahoma");
        menu.FontSize = 11;
        return menu;
    }

    private static void AddMenu(ContextMenu menu, string text, RoutedEventHandler click)
    {
        var item = new MenuItem { Header = text };
        item.Click += click;
        menu.Items.Add(item);
    }

    /// <summary>
    /// Positions the menu against the clicked element. If the sender is not a FrameworkElement, the
    /// menu is never opened.
    /// </summary>
    private static void OpenMenu(object sender, ContextMenu menu)
    {
        if (sender is FrameworkElement fe)
        {
            menu.PlacementTarget = fe;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Returns true only after the input has been validated and stored in _settings. It returns
    /// false on cancel, a bad port, or a blank nickname or server.
    /// </summary>
    private bool ShowConnectDialog()
    {
        var win = DialogWindow("Connect to dIRC", 450, 350);
        var grid = new Grid { Margin = new Thickness(12) };
        // Creates eight auto-height rows in a 125-wide label column and a star input column; the
        // fields fill rows 0–5.
        for (int i = 0; i < 8; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(125) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var nick = AddField(grid, 0, "Nickname:", _settings.Nick);
        var altnick = AddField(grid, 1, "Alternative:", _settings.AltNick);
        var user = AddField(grid, 2, "Username:", _settings.UserName);
        var real = AddField(grid, 3, "Real name:", _settings.RealName);
        var server = AddField(grid, 4, "Server:", _settings.Server);
        var port = AddField(grid, 5, "Port:", _settings.Port.ToString());
        var tls = new CheckBox
        {
            Content = "Use TLS/SSL",
            IsChecked = _settings.UseTls,
            Margin = new Thickness(0, 8, 0, 4),
            FontFamily = new FontFamily("Tahoma"),
            FontSize = 11
        };
        Grid.SetRow(tls, 6); Grid.SetColumn(tls, 1); grid.Children.Add(tls);

        var note = new TextBlock
        {
            Text = "Connection identity is not saved between launches.",
            Foreground = Brushes.DimGray,
            FontFamily = new FontFamily("Tahoma"),
            FontSize = 10.5,
            Margin = new Thickness(0, 3, 0, 5)
        };
        Grid.SetRow(note, 7); Grid.SetColumn(note, 1); grid.Children.Add(note);

        var buttons = DialogButtons(win, "Connect");
        Grid.SetRow(buttons, 7); Grid.SetColumnSpan(buttons, 2); grid.Children.Add(buttons);

        win.Content = grid;
        var result = win.ShowDialog();
        if (result != true) return false;
        // Blank or non-numeric text fails TryParse. Values such as 0 or 70000 fall outside 1–65535
        // and are rejected with a message, while "6697" passes.
        if (!int.TryParse(port.Text.Trim(), out var parsedPort) || parsedPort is < 1 or > 65535)
        {
            MessageBox.Show(this, "Invalid port.", "dIRC");
            return false;
        }
        // A blank nickname or server returns false silently; _settings is left untouched because
        // no assignment below has run yet.
        if (string.IsNullOrWhiteSpace(nick.Text) || string.IsNullOrWhiteSpace(server.Text)) return false;

        // Each value is trimmed before it is stored. The alternative nickname, username and real
        // name may be saved as empty strings.
        _settings.Nick = nick.Text.Trim();
        _settings.AltNick = altnick.Text.Trim();
        _settings.UserName = user.Text.Trim();
        _settings.RealName = real.Text.Trim();
        _settings.Server = server.Text.Trim();
        _settings.Port = parsedPort;
        _settings.UseTls = tls.IsChecked == true;

        // While connected, only the stored settings change; the live nickname and the captions are
        // updated only when there is no active session.
        if (!_connected)
        {
            _currentNick = _settings.Nick;
            RefreshNicknameCaptions();
        }
        return true;
    }
}
