/*
 * Handles the main window's chrome, its menus, its keyboard shortcuts and the service-command
 * helpers of this partial class. The custom caption and buttons move, maximize, restore and close
 * the window through ToggleMax, which replaces the built-in maximized state with a tracked flag
 * and saved bounds. Many actions depend on the active target: a name that is not "Status" and has
 * no '#' prefix counts as a private query, and private-window actions fall back to the remembered
 * visible query when a channel or Status is active. Menu items and shortcuts mostly send raw IRC
 * lines or ChanServ/NickServ commands, then switch to Status so any reply is seen there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using sys = System.Windows.Forms;

namespace dIRC
{
    public partial class MainWindow
    {
        private void ApplySettingsToUi()
        {
            // Saved sizes are raised to a minimum of 720x470, so a stored 600x400 opens as
            // 720x470.
            Width = Math.Max(720, _settings.WindowWidth);
            Height = Math.Max(470, _settings.WindowHeight);
            // The saved position is used only when both coordinates exist; a half-stored position
            // keeps the default startup placement.
            if (_settings.WindowLeft.HasValue && _settings.WindowTop.HasValue)
            {
                Left = _settings.WindowLeft.Value;
                Top = _settings.WindowTop.Value;
                // Manual startup location stops WPF from recentring the window over the restored
                // Left/Top.
                WindowStartupLocation = WindowStartupLocation.Manual;
            }

            // Classic mIRC style: the Tahoma-style dIRC interface is deliberately fixed.
            _settings.ChatFontSize = 9;
            // These writes overwrite any saved font values, so later saves keep the fixed 9pt
            // regular font.
            _settings.ChatFontBold = false;

            // Each open MDI child gets the fixed font, input margins and black-on-white chat
            // format; the nick list is styled only where the child has one.
            foreach (var window in _mdiWindows.Values)
            {
                ApplyClassicHfont(window.Chat);
                ApplyClassicHfont(window.Input);
                ApplyNativeInputMargins(window.Input);
                if (window.NickList is not null) ApplyClassicHfont(window.NickList);
                SetNativeRichEditFormat(window.Chat, System.Drawing.Color.Black, System.Drawing.Color.White, false, false, false, false);
            }
        }

        private void Caption_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMax();
                return;
            }
            // Dragging is blocked while custom-maximized so the window cannot be pulled off the
            // work area it fills.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && !_isCustomMaximized)
                DragMove();
        }

        private void Caption_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var menu = NewContextMenu();
            // Restore and Maximize check the flag first, so choosing the entry that matches the
            // current state does nothing.
            AddMenu(menu, "Restore", (_, _) => { if (_isCustomMaximized) ToggleMax(); });
            AddMenu(menu, "Minimize", (_, _) => WindowState = WindowState.Minimized);
            AddMenu(menu, "Maximize", (_, _) => { if (!_isCustomMaximized) ToggleMax(); });
            menu.Items.Add(new Separator());
            AddMenu(menu, "Close", (_, _) => Close());
            // The menu opens only when the sender is a FrameworkElement to anchor it; the click is
            // marked handled either way.
            if (sender is FrameworkElement element)
            {
                menu.PlacementTarget = element;
                menu.IsOpen = true;
            }
            e.Handled = true;
        }

        private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Max_Click(object sender, RoutedEventArgs e) => ToggleMax();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ToggleMax()
        {
            // Restoring copies back the bounds saved when the window was maximized, so ToggleMax
            // must have maximized once before this branch means anything.
            if (_isCustomMaximized)
            {
                Left = _restoreBounds.Left;
                Top = _restoreBounds.Top;
                Width = _restoreBounds.Width;
                Height = _restoreBounds.Height;
                _isCustomMaximized = false;
                return;
            }
            // ActualWidth/ActualHeight record the rendered size, which can differ from
            // Width/Height when those are unset or constrained.
            _restoreBounds = new System.Windows.Rect(Left, Top, ActualWidth, ActualHeight);
            // The work area excludes the taskbar, so the maximized window leaves it visible,
            // unlike WindowState.Maximized.
            var work = SystemParameters.WorkArea;
            Left = work.Left;
            Top = work.Top;
            Width = work.Width;
            Height = work.Height;
            _isCustomMaximized = true;
        }

        /// <summary>
        /// "Status" in any case and any '#' name are not queries; everything else is, e.g. "alice"
        /// gives true and "#chat" gives false.
        /// </summary>
        private bool IsQueryTarget(string target) => !target.Equals("Status", StringComparison.OrdinalIgnoreCase) && !target.StartsWith('#');

        private void ShowChannelWindow()
        {
            // When a query is active, the last channel or Status is shown instead; if its buffer
            // no longer exists, Status is used.
            var target = IsQueryTarget(_activeTarget) ? _lastNonQueryTarget : _activeTarget;
            if (!_buffers.ContainsKey(target)) target = "Status";
            var window = EnsureMdiTargetWindow(target);
            SyncLegacyAliases(target);
            window.Frame.Visible = true;
            RenderTargetWindow(target);
        }

        /// <summary>
        /// The target is recorded as the visible private window before showing it, so the caption
        /// refresh and the later fallback helpers see it.
        /// </summary>
        private void ShowPrivateWindow(string target)
        {
            var window = EnsureMdiTargetWindow(target);
            SyncLegacyAliases(target);
            _visiblePrivateTarget = target;
            window.Frame.Visible = true;
            window.Frame.BringToFront();
            RefreshMdiCaptionStates();
            RenderTargetWindow(target);
            window.Input.Focus();
        }

        private void ActivateVisiblePrivateTarget()
        {
            // A channel or Status being active falls back to the remembered private target;
            // nothing happens if that is blank or has lost its buffer.
            var target = IsQueryTarget(_activeTarget) ? _activeTarget : _visiblePrivateTarget;
            if (string.IsNullOrWhiteSpace(target) || !_buffers.ContainsKey(target)) return;
            SwitchTarget(target);
        }

        private void HidePrivateWindow()
        {
            var target = IsQueryTarget(_activeTarget) ? _activeTarget : _visiblePrivateTarget;
            if (target is not null && _mdiWindows.TryGetValue(target, out var window))
            {
                window.Frame.Visible = false;
                // Clearing Dragging stops a title drag in progress from continuing on a hidden
                // frame.
                window.Dragging = false;
            }
            _visiblePrivateTarget = null;
        }

        private void MinimizePrivate()
        {
            // A null remembered target becomes "", so the length check covers both the null and
            // the empty case.
            var target = IsQueryTarget(_activeTarget) ? _activeTarget : (_visiblePrivateTarget ?? "");
            if (target.Length == 0) return;
            MinimizeTargetWindow(target);
        }

        private void TogglePrivateMax()
        {
            var target = IsQueryTarget(_activeTarget) ? _activeTarget : (_visiblePrivateTarget ?? "");
            if (target.Length > 0) ToggleTargetMax(target);
        }

        private void ClosePrivate()
        {
            var target = IsQueryTarget(_activeTarget) ? _activeTarget : (_visiblePrivateTarget ?? "");
            if (target.Length > 0) CloseTargetWindow(target);
        }

        private void PrivateMin_Click(object sender, RoutedEventArgs e) => MinimizePrivate();
        private void PrivateMax_Click(object sender, RoutedEventArgs e) => TogglePrivateMax();
        private void PrivateClose_Click(object sender, RoutedEventArgs e) => ClosePrivate();

        private void NativePrivateTitle_MouseDown(object sender, sys.MouseEventArgs e) { }
        private void NativePrivateTitle_MouseMove(object sender, sys.MouseEventArgs e) { }
        private void NativePrivateTitle_MouseUp(object sender, sys.MouseEventArgs e) { }
        private void NativePrivateResize_MouseDown(object sender, sys.MouseEventArgs e) { }
        private void NativePrivateResize_MouseMove(object sender, sys.MouseEventArgs e) { }

        private void RenderPrivateBuffer()
        {
            var target = IsQueryTarget(_activeTarget) ? _activeTarget : _visiblePrivateTarget;
            if (!string.IsNullOrWhiteSpace(target)) RenderTargetWindow(target);
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Shift+Tab only swaps focus between nick list and input while a channel is active;
            // elsewhere it falls through to the later checks.
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) && e.Key == System.Windows.Input.Key.Tab && _activeTarget.StartsWith('#'))
            {
                if (NickList.ContainsFocus) InputBox.Focus(); else NickList.Focus();
                e.Handled = true;
                return;
            }

            // While Alt is held WPF reports the key in SystemKey, not Key; Alt+1 gives index 0,
            // and Alt+3 picks the third key of _switchButtons.Keys.
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) && e.SystemKey >= System.Windows.Input.Key.D1 && e.SystemKey <= System.Windows.Input.Key.D9)
            {
                int index = e.SystemKey - System.Windows.Input.Key.D1;
                var keys = _switchButtons.Keys.ToList();
                // A digit beyond the number of targets does nothing but is still marked handled.
                if (index < keys.Count) SwitchTarget(keys[index]);
                e.Handled = true;
                return;
            }

            // Checks run in order and the first match returns, so Ctrl+Tab cycles every target,
            // Ctrl+N only channels and Ctrl+Q only queries.
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) && e.Key == System.Windows.Input.Key.Tab)
            {
                CycleTargets(_switchButtons.Keys.ToList());
                e.Handled = true;
                return;
            }
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) && e.Key == System.Windows.Input.Key.N)
            {
                CycleTargets(_switchButtons.Keys.Where(t => t.StartsWith('#')).ToList());
                e.Handled = true;
                return;
            }
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) && e.Key == System.Windows.Input.Key.Q)
            {
                CycleTargets(_switchButtons.Keys.Where(IsQueryTarget).ToList());
                e.Handled = true;
                return;
            }
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) && e.SystemKey == System.Windows.Input.Key.X)
            {
                ToggleTargetMax(_activeTarget);
                e.Handled = true;
                return;
            }
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) && e.SystemKey == System.Windows.Input.Key.Z)
            {
                CloseTargetWindow(_activeTarget);
                e.Handled = true;
                return;
            }
            // Escape minimizes the active child only when its frame is visible; otherwise it is
            // left unhandled and reaches the focused control.
            if (e.Key == System.Windows.Input.Key.Escape && _mdiWindows.TryGetValue(_activeTarget, out var activeChild) && activeChild.Frame.Visible)
            {
                MinimizeTargetWindow(_activeTarget);
                e.Handled = true;
            }
        }

        private void CycleTargets(List<string> targets)
        {
            if (targets.Count == 0) return;
            // Matching ignores case; when the active target is not in the list FindIndex gives -1
            // and (-1+1+n)%n selects the first entry.
            int index = targets.FindIndex(t => t.Equals(_activeTarget, StringComparison.OrdinalIgnoreCase));
            // Adding Count keeps the sum non-negative; with three targets and the active one at
            // index 2, (2+1+3)%3 = 0 wraps to the first.
            SwitchTarget(targets[(index + 1 + targets.Count) % targets.Count]);
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (_connected) { MessageBox.Show(this, "Already connected.", "dIRC", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (!ShowConnectDialog()) return;
            // The manual-disconnect flag is cleared only after the dialog is accepted, so a
            // cancelled dialog leaves it as it was.
            _manualDisconnect = false;
            await ConnectAsync();
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before DisconnectInternal runs, so it already reads true during the
            // teardown.
            _manualDisconnect = true;
            if (_connected) SendRaw("QUIT :Leaving dIRC");
            DisconnectInternal();
            Append("Status", "*** Disconnected", Brushes.DarkRed);
        }

        private void Join_Click(object sender, RoutedEventArgs e)
        {
            if (!_connected) { Append("Status", "*** Connect first.", Brushes.DarkRed); SwitchTarget("Status"); return; }
            // A cancelled prompt yields null, which the null-conditional Trim passes through to
            // the blank check.
            var channel = Prompt("Join Channel", "Channel:", "#general")?.Trim();
            if (string.IsNullOrWhiteSpace(channel)) return;
            // A bare name is prefixed, so "help" joins "#help".
            if (!channel.StartsWith('#')) channel = "#" + channel;
            SendJoin(channel, "");
        }

        private void Options_Click(object sender, RoutedEventArgs e) => ShowOptionsDialog();
        private void Favorites_Click(object sender, RoutedEventArgs e) => ShowFavoritesPopup(sender as FrameworkElement);
        private void ChannelList_Click(object sender, RoutedEventArgs e) => ShowChannelList();

        private void Whois_Click(object sender, RoutedEventArgs e)
        {
            // A selected nick skips the prompt; the prompt still appears while disconnected, but
            // nothing is sent then.
            var nick = SelectedNick() ?? Prompt("Whois", "Nickname:", "");
            if (!string.IsNullOrWhiteSpace(nick) && _connected) SendRaw("WHOIS " + nick.Trim());
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Relies on the active target having an entry in _buffers; only that one buffer is
            // emptied before redrawing.
            _buffers[_activeTarget].Clear();
            RenderActiveBuffer();
        }

        private void FileMenu_Click(object sender, RoutedEventArgs e)
        {
            var menu = NewContextMenu();
            // The label reflects the state when the menu opens, but the handler rechecks
            // _connected when clicked.
            AddMenu(menu, _connected ? "Disconnect" : "Connect...", (_, _) => { if (_connected) Disconnect_Click(sender, e); else Connect_Click(sender, e); });
            menu.Items.Add(new Separator());
            AddMenu(menu, "Exit", (_, _) => Close());
            OpenMenu(sender, menu);
        }

        private void ViewMenu_Click(object sender, RoutedEventArgs e)
        {
            var menu = NewContextMenu();
            AddMenu(menu, "Clear current window", (_, _) => Clear_Click(sender, e));
            AddMenu(menu, "Options...", (_, _) => ShowOptionsDialog());
            OpenMenu(sender, menu);
        }

        private void FavoritesMenu_Click(object sender, RoutedEventArgs e) => ShowFavoritesPopup(sender as FrameworkElement);

        private void ToolsMenu_Click(object sender, RoutedEventArgs e)
        {
            var menu = NewContextMenu();
            AddMenu(menu, "Options...", (_, _) => ShowOptionsDialog());
            AddMenu(menu, "Channel List...", (_, _) => ShowChannelList());
            // Only opens the connection dialog while disconnected; accepting it does not start a
            // connection from here.
            AddMenu(menu, "Server / Identity...", (_, _) => { if (!_connected) ShowConnectDialog(); });
            OpenMenu(sender, menu);
        }

        private void CommandsMenu_Click(object sender, RoutedEventArgs e)
        {
            var menu = NewContextMenu();
            AddMenu(menu, "Join Channel...", (_, _) => Join_Click(sender, e));
            AddMenu(menu, "Whois...", (_, _) => Whois_Click(sender, e));
            // The prompt defaults to the current nick; a blank or cancelled entry sends nothing.
            AddMenu(menu, "Change Nick...", (_, _) => { var nick = Prompt("Change Nickname", "Nickname:", _currentNick); if (_connected && !string.IsNullOrWhiteSpace(nick)) SendRaw("NICK " + nick.Trim()); });
            // Cancel (null) sends nothing, a blank message sends a bare AWAY to clear away status,
            // and any text is sent as the AWAY reason.
            AddMenu(menu, "Away...", (_, _) => { var msg = Prompt("Away", "Away message (blank = return):", ""); if (_connected && msg is not null) SendRaw(string.IsNullOrWhiteSpace(msg) ? "AWAY" : "AWAY :" + msg); });
            AddMenu(menu, "MOTD", (_, _) => { if (_connected) SendRaw("MOTD"); });
            OpenMenu(sender, menu);
        }

        private void ServicesMenu_Click(object sender, RoutedEventArgs e)
        {
            var menu = NewContextMenu();
            AddMenu(menu, "Register Nickname...", (_, _) => RegisterNickname());
            AddMenu(menu, "Identify / Login...", (_, _) => IdentifyAccount());
            AddMenu(menu, "Account Info", (_, _) => SendServiceCommand("NickServ", "INFO"));
            AddMenu(menu, "Change Account Password...", (_, _) => ChangeAccountPassword());
            menu.Items.Add(new Separator());
            AddMenu(menu, "Register Current Channel", (_, _) => RegisterCurrentChannel());
            AddMenu(menu, "Channel Info", (_, _) => ChannelInfo());
            AddMenu(menu, "Regain Channel Operator", (_, _) => ChannelOpSelf());
            AddMenu(menu, "Persistent Channel Access...", (_, _) => SetPersistentChannelAccess());
            menu.Items.Add(new Separator());
            // The choice between admin dialog and login is fixed when the menu is built from
            // _isServerRootAdmin.
            if (_isServerRootAdmin) AddMenu(menu, "Server Root Admin [ACTIVE]...", (_, _) => ShowServerRootAdminDialog());
            else AddMenu(menu, "Login as Server Root Admin...", (_, _) => LoginServerRootAdmin());
            OpenMenu(sender, menu);
        }

        /// <summary>
        /// Nothing is sent: the command is placed in the Status input with the caret at the end, so
        /// the user types the remaining arguments and sends it.
        /// </summary>
        private void PutClassicServiceCommandInStatus(string command)
        {
            if (!RequireConnected()) return;
            SwitchTarget("Status");
            // Status is switched to first, and the input is filled only when a Status MDI window
            // exists.
            if (_mdiWindows.TryGetValue("Status", out var window))
            {
                window.Input.Text = command;
                window.Input.SelectionStart = window.Input.Text.Length;
                window.Input.SelectionLength = 0;
                window.Input.Focus();
            }
        }

        private void RegisterNickname() => PutClassicServiceCommandInStatus("/nickserv register ");
        private void IdentifyAccount() => PutClassicServiceCommandInStatus("/nickserv identify ");
        private void ChangeAccountPassword() => PutClassicServiceCommandInStatus("/nickserv set password ");

        private void RegisterCurrentChannel()
        {
            if (!RequireConnected()) return;
            if (!_activeTarget.StartsWith('#')) { MessageBox.Show(this, "Open the channel you want to register first.", "dIRC", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Anything other than Yes, including closing the box, cancels the registration.
            if (MessageBox.Show(this, $"Register {_activeTarget} to your current account?", "Register Channel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            SendServiceCommand("ChanServ", "REGISTER " + _activeTarget);
            Append("Status", "*** Channel registration request sent for " + _activeTarget + ".", Brushes.DarkBlue);
            SwitchTarget("Status");
        }

        private void ChannelInfo()
        {
            if (!RequireConnected()) return;
            // The prompt suggests the active channel, or "#general" when the active target is not
            // a channel; a missing '#' is added.
            var defaultChannel = _activeTarget.StartsWith('#') ? _activeTarget : "#general";
            var channel = Prompt("Channel Info", "Channel:", defaultChannel)?.Trim();
            if (string.IsNullOrWhiteSpace(channel)) return;
            if (!channel.StartsWith('#')) channel = "#" + channel;
            SendServiceCommand("ChanServ", "INFO " + channel);
            SwitchTarget("Status");
        }

        private void ChannelOpSelf()
        {
            if (!RequireConnected()) return;
            if (!_activeTarget.StartsWith('#')) { MessageBox.Show(this, "Open a registered channel first.", "dIRC", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            SendServiceCommand("ChanServ", "OP " + _activeTarget);
        }

        private void SetPersistentChannelAccess()
        {
            if (!RequireConnected()) return;
            if (!_activeTarget.StartsWith('#')) { MessageBox.Show(this, "Open the channel first.", "dIRC", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dlg = DialogWindow("Persistent Channel Access", 440, 245, ResizeMode.NoResize); dlg.Owner = this;
            var panel = NewFormGrid(4, 120);
            var account = AddField(panel, 0, "Account / nick:", "");
            var access = AddField(panel, 1, "Access:", "+o");
            var help = new TextBlock { Text = "Classic Anope XOP mapping: +q QOP, +a SOP, +o AOP, +h HOP, +v VOP. Use - instead of + to remove access.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontFamily = new FontFamily("Tahoma"), FontSize = 11, Margin = new Thickness(0, 6, 0, 2) };
            Grid.SetRow(help, 2); Grid.SetColumn(help, 1); panel.Children.Add(help);
            var buttons = DialogButtons(dlg, "Apply"); Grid.SetRow(buttons, 3); Grid.SetColumnSpan(buttons, 2); panel.Children.Add(buttons);
            dlg.Content = panel;
            account.Focus();
            if (dlg.ShowDialog() != true) return;
            var nick = account.Text.Trim();
            var mode = access.Text.Trim().ToLowerInvariant();
            // The access code is lowercased and must be exactly a sign plus one letter; "+O"
            // becomes "+o", while "o" or "++o" return silently.
            if (nick.Length == 0 || mode.Length != 2 || (mode[0] != '+' && mode[0] != '-')) return;
            // Each letter maps to a ChanServ list name; an unknown letter leaves an empty level,
            // which triggers the message below.
            string level = mode[1] switch { 'q' => "QOP", 'a' => "SOP", 'o' => "AOP", 'h' => "HOP", 'v' => "VOP", _ => "" };
            if (level.Length == 0) { MessageBox.Show(this, "Use +q, +a, +o, +h or +v (or the - form to remove).", "dIRC", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            string action = mode[0] == '+' ? "ADD" : "DEL";
            // For example nick "bob" with "-v" in "#chat" sends "VOP #chat DEL bob" to ChanServ.
            SendServiceCommand("ChanServ", level + " " + _activeTarget + " " + action + " " + nick);
            SwitchTarget("Status");
        }

    }
}
