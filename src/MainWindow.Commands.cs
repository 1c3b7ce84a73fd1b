/*
 * Handles the client side of an IRC session in the main window: it reads server feature
 * announcements, answers CTCP requests, applies nick-prefix mode changes to channel user lists,
 * and turns typed input into raw protocol lines. Typed input goes from InputBox_KeyDown to
 * HandleCommand or SendChat, and most sends pass through SendIfConnected or SendRaw, which share
 * the writer and its lock. Each target (channel, query or Status) keeps its state in several
 * dictionaries keyed by name. EnsureTarget creates a target's buffer, window and button, and
 * CloseTarget removes them along with the other per-target state. RenameQueryTarget uses those two
 * to move a query's transcript to a new nick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using MdiPanel = System.Windows.Forms.Panel;
using System.Windows.Forms.Integration;

namespace dIRC;

public partial class MainWindow
{
    /// <summary>
    /// Skips the first argument and reads each remaining token as one feature. NETWORK and PREFIX
    /// update stored values. NAMESX and UHNAMES are each requested at most once per flag, even if
    /// the server repeats its feature lines.
    /// </summary>
    private void HandleISupport(List<string> args)
    {
        // Set when a PROTOCTL request goes out in this call, so the open channels' names lists can
        // be fetched again in the new format.
        var need = false;
        foreach (var feature in args.Skip(1))
        {
            if (feature.StartsWith("NETWORK=", StringComparison.OrdinalIgnoreCase))
            {
                // The 8 skips "NETWORK=". An empty value keeps the previous network name.
                var network = feature.Substring(8);
                if (network.Length > 0) _networkName = network;
                continue;
            }
            if (feature.StartsWith("PREFIX=(", StringComparison.OrdinalIgnoreCase))
            {
                var close = feature.IndexOf(')');
                // For "PREFIX=(ov)@+", close is 10, so modes is "ov" and symbols is "@+".
                // Requiring close > 8 rejects an empty "()", and the second test requires at least
                // one symbol. Mismatched lengths leave the old mapping in place.
                if (close > 8 && close + 1 < feature.Length)
                {
                    var modes = feature.Substring(8, close - 8);
                    var symbols = feature.Substring(close + 1);
                    if (modes.Length > 0 && modes.Length == symbols.Length) { _nickPrefixModes = modes; _nickPrefixSymbols = symbols; }
                }
                continue;
            }
            if (feature.Equals("NAMESX", StringComparison.OrdinalIgnoreCase) && !_requestedNamesX)
            {
                _requestedNamesX = true; SendRaw("PROTOCTL NAMESX"); need = true;
            }
            else if (feature.Equals("UHNAMES", StringComparison.OrdinalIgnoreCase) && !_requestedUhNames)
            {
                _requestedUhNames = true; SendRaw("PROTOCTL UHNAMES"); need = true;
            }
        }
        // Channel names are copied with ToArray before the loop, so the window dictionary can
        // change while the NAMES requests go out.
        if (need)
            foreach (var channel in _mdiWindows.Keys.Where(x => x.StartsWith('#')).ToArray())
                SendRaw("NAMES " + channel);
    }
    private void HandleCtcpRequest(string senderNick, string buffer, string ctcp)
    {
        var idx = ctcp.IndexOf(' ');
        var command = idx < 0 ? ctcp.ToUpperInvariant() : ctcp.Substring(0, idx).ToUpperInvariant();
        var rest = idx < 0 ? "" : ctcp.Substring(idx + 1);
        Append(buffer, "* CTCP " + command + (rest.Length > 0 ? " " + rest : "") + " from " + senderNick, System.Windows.Media.Brushes.DarkBlue);
        if (command == "PING") { SendRaw("NOTICE " + senderNick + " :\u0001PING" + (rest.Length > 0 ? " " + rest : "") + "\u0001"); return; }
        if (command == "VERSION") { SendRaw("NOTICE " + senderNick + " :\u0001VERSION dIRC - Windows IRC Client\u0001"); return; }
        if (command == "TIME") { SendRaw("NOTICE " + senderNick + " :\u0001TIME " + DateTime.Now.ToString("F") + "\u0001"); return; }
        if (command == "CLIENTINFO") { SendRaw("NOTICE " + senderNick + " :\u0001CLIENTINFO ACTION CLIENTINFO PING TIME VERSION\u0001"); return; }
    }
    /// <summary>
    /// FromUnixTimeSeconds throws for values outside its range; the catch then returns the raw
    /// number as text.
    /// </summary>
    private static string UnixTimeText(long seconds) { try { var dt = DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime; return dt.ToString("ddd MMM dd HH:mm:ss yyyy"); } catch { return seconds.ToString(); } }
    /// <summary>
    /// args are the channel, the mode string, and then the mode parameters in order. Known prefix
    /// modes and the standard parameter modes consume a parameter.
    /// </summary>
    private void ApplyModeToNickList(List<string> args)
    {
        // Needs the channel, the mode string and at least one parameter. Modes for a channel with
        // no tracked user list are ignored.
        if (args.Count < 3 || !_channelUsers.TryGetValue(args[0], out var users)) return;
        var modes = args[1]; var adding = true; var argIndex = 2;
        foreach (var c in modes)
        {
            if (c == '+') { adding = true; continue; }
            if (c == '-') { adding = false; continue; }
            // '\0' marks a mode letter that is not a nick-prefix mode. The standard ban, exception,
            // invite, key and (when set) limit modes still use up their parameter.
            var pi = _nickPrefixModes.IndexOf(c); var sym = pi >= 0 && pi < _nickPrefixSymbols.Length ? _nickPrefixSymbols[pi] : '\0';
            // With a prefix mode list of "ov" and args ["#c","+vl","bob","10"], 'v' maps to '+'
            // and takes "bob", then 'l' skips "10". For "-l" no parameter is consumed, while 'k'
            // consumes one in both directions.
            if (sym == '\0') { if ("beIk".Contains(c) || (adding && c == 'l')) argIndex++; continue; }
            // A prefix mode with no parameter left is skipped instead of reading past the list.
            if (argIndex >= args.Count) continue;
            var nick = args[argIndex++]; var existing = users.FirstOrDefault(x => BareNick(x).Equals(nick, StringComparison.OrdinalIgnoreCase));
            if (existing == null) continue;
            // Removes the symbol before adding it back, so applying +o to someone who already has
            // '@' doesn't double it. Removing it with no re-add clears it for a '-' change.
            users.Remove(existing); var prefixes = PrefixOf(existing).Replace(sym.ToString(), "");
            if (adding) prefixes += sym;
            UpsertUser(args[0], NormalizePrefixes(prefixes) + BareNick(existing));
        }
        // The nick list is redrawn once after all mode letters are applied, not once per letter.
        RefreshNickList();
    }
    private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // The box is cleared even when the trimmed text is empty, and empty input sends nothing.
        e.Handled = true; var text = InputBox.Text.Trim(); InputBox.Clear(); if (text.Length == 0) return;
        if (text.StartsWith('/')) HandleCommand(text); else SendChat(_activeTarget, text);
    }
    private void SendNickServCompat(string arg) { if (string.IsNullOrWhiteSpace(arg)) return; SendServiceCommand("NickServ", arg.Trim()); }
    private void HandleCommand(string text)
    {
        // Splits at the first space: "/J #foo key" gives cmd "j" and arg "#foo key". The command
        // is lowercased and the argument trimmed.
        var body = text.Substring(1); var p = body.IndexOf(' ');
        var cmd = (p < 0 ? body : body.Substring(0, p)).ToLowerInvariant(); var arg = p < 0 ? "" : body.Substring(p + 1).Trim();
        switch (cmd)
        {
            // With no argument it joins "#general", and "0" is sent as JOIN 0 unchanged. A missing
            // '#' is added, and any text after the first word becomes the key: "/join foo secret"
            // sends JOIN #foo secret.
            case "join": case "j": { var channel = string.IsNullOrWhiteSpace(arg) ? "#general" : First(arg); if (channel == "0") { SendIfConnected("JOIN 0"); break; } if (!channel.StartsWith('#')) channel = "#" + channel; SendJoin(channel, arg.Contains(' ') ? arg.Substring(arg.IndexOf(' ') + 1) : ""); break; }
            // An explicit channel is parted with the rest as reason. Otherwise the active channel
            // is used, and nothing is sent when the active target isn't a channel.
            case "part": case "leave": { string target = ""; var reason = ""; if (arg.StartsWith('#')) { var s = arg.IndexOf(' '); target = s < 0 ? arg : arg.Substring(0, s); if (s >= 0) reason = arg.Substring(s + 1).Trim(); } else { target = _activeTarget.StartsWith('#') ? _activeTarget : ""; reason = arg; } if (target.Length > 0) SendIfConnected("PART " + target + (reason.Length > 0 ? " :" + reason : "")); break; }
            // Adds the channel to _keepOpenAfterPart before the PART, then sends JOIN straight
            // away without waiting for the server's reply.
            case "hop": { var target = _activeTarget.StartsWith('#') ? _activeTarget : ""; var reason = arg; if (arg.StartsWith('#')) { var s = arg.IndexOf(' '); target = s < 0 ? arg : arg.Substring(0, s); reason = s < 0 ? "" : arg.Substring(s + 1).Trim(); } if (target.Length > 0) { _keepOpenAfterPart.Add(target); SendIfConnected("PART " + target + (reason.Length > 0 ? " :" + reason : "")); SendJoin(target); } break; }
            case "partall": foreach (var ch in _mdiWindows.Keys.Where(x => x.StartsWith('#')).ToArray()) SendIfConnected("PART " + ch + (arg.Length > 0 ? " :" + arg : "")); break;
            // Needs both a target and text (a space after at least one character). A query window
            // is not opened.
            case "msg": case "privmsg": { var sp = arg.IndexOf(' '); if (sp > 0) SendMessageWithoutOpeningQuery(arg.Substring(0, sp), arg.Substring(sp + 1)); break; }
            // Opens or switches to the query even when no message follows the nick.
            case "query": { if (arg.Length == 0) break; var sp = arg.IndexOf(' '); var target = sp < 0 ? arg : arg.Substring(0, sp); SwitchTarget(target); if (sp > 0) SendChat(target, arg.Substring(sp + 1)); break; }
            case "nick": if (arg.Length > 0) SendIfConnected("NICK " + First(arg)); break;
            case "anick": if (arg.Length > 0) { _settings.AltNick = First(arg); Append("Status", "*** Alternative nickname set for this session to " + _settings.AltNick, System.Windows.Media.Brushes.DarkBlue); } break;
            // Sent as a CTCP ACTION and echoed locally, in the same way SendChat echoes normal
            // messages.
            case "me": if (_activeTarget != "Status" && arg.Length > 0) { SendIfConnected($"PRIVMSG {_activeTarget} :\u0001ACTION {arg}\u0001"); Append(_activeTarget, "* " + _currentNick + " " + arg, System.Windows.Media.Brushes.Purple); } break;
            // The action is echoed only if a buffer for the target already exists, so no window is
            // opened.
            case "describe": { var sp = arg.IndexOf(' '); if (sp > 0) { var target = arg.Substring(0, sp); var act = arg.Substring(sp + 1); SendIfConnected($"PRIVMSG {target} :\u0001ACTION {act}\u0001"); if (_buffers.ContainsKey(target)) Append(target, "* " + _currentNick + " " + act, System.Windows.Media.Brushes.Purple); } break; }
            case "say": if (_activeTarget != "Status" && arg.Length > 0) SendChat(_activeTarget, arg); break;
            case "amsg": if (arg.Length > 0) foreach (var ch in _mdiWindows.Keys.Where(x => x.StartsWith('#')).ToArray()) SendChat(ch, arg); break;
            case "ame": if (arg.Length > 0) foreach (var ch in _mdiWindows.Keys.Where(x => x.StartsWith('#')).ToArray()) { SendIfConnected($"PRIVMSG {ch} :\u0001ACTION {arg}\u0001"); Append(ch, "* " + _currentNick + " " + arg, System.Windows.Media.Brushes.Purple); } break;
            case "notice": SendTwoPart("NOTICE", arg); break;
            case "ctcp": { var sp = arg.IndexOf(' '); if (sp > 0) { var target = arg.Substring(0, sp); var inner = arg.Substring(sp + 1); SendIfConnected($"PRIVMSG {target} :\u0001{inner}\u0001"); Append("Status", "* CTCP " + inner + " to " + target, System.Windows.Media.Brushes.DarkBlue); } break; }
            // These commands are uppercased and any arguments are passed on as typed.
            case "list": case "motd": case "oper": case "ison": case "info": case "time": case "rules": case "knock": case "whois": case "names": case "admin": case "links": case "stats": case "map": case "who": case "version": case "userhost": case "whowas": case "invite": case "lusers": SendIfConnected(cmd.ToUpperInvariant() + (arg.Length > 0 ? " " + arg : "")); break;
            // The away message is a trailing parameter; a bare AWAY marks the return.
            case "away": SendIfConnected(arg.Length > 0 ? "AWAY :" + arg : "AWAY"); break;
            case "topic": { string target = _activeTarget.StartsWith('#') ? _activeTarget : ""; var topic = arg; if (arg.StartsWith('#')) { var s = arg.IndexOf(' '); target = s < 0 ? arg : arg.Substring(0, s); topic = s < 0 ? "" : arg.Substring(s + 1); } if (target.Length > 0) SendIfConnected("TOPIC " + target + (topic.Length > 0 ? " :" + topic : "")); break; }
            // A bare /mode queries the active target. An argument that starts with '#' or with the
            // own nick and a space goes out unchanged. Anything else gets the active target
            // prefixed: "/mode +m" in #c sends MODE #c +m.
            case "mode": if (arg.Length == 0) { if (_activeTarget != "Status") SendIfConnected("MODE " + _activeTarget); } else if (arg.StartsWith('#') || arg.StartsWith(_currentNick + " ", StringComparison.OrdinalIgnoreCase)) SendIfConnected("MODE " + arg); else if (_activeTarget != "Status") SendIfConnected("MODE " + _activeTarget + " " + arg); break;
            // The reason is everything after the nick, sent as the trailing parameter.
            case "kick": { if (arg.Length == 0) break; string target = _activeTarget.StartsWith('#') ? _activeTarget : ""; var rest = arg; if (arg.StartsWith('#')) { var s = arg.IndexOf(' '); if (s < 0) break; target = arg.Substring(0, s); rest = arg.Substring(s + 1).Trim(); } var r = rest.IndexOf(' '); if (target.Length > 0) SendIfConnected("KICK " + target + " " + (r < 0 ? rest : rest.Substring(0, r) + " :" + rest.Substring(r + 1).Trim())); break; }
            // Only the first word after the channel is used as the mask, and it is set with +b.
            case "ban": { if (arg.Length == 0) break; string target = _activeTarget.StartsWith('#') ? _activeTarget : ""; var mask = arg; if (arg.StartsWith('#')) { var s = arg.IndexOf(' '); if (s < 0) break; target = arg.Substring(0, s); mask = First(arg.Substring(s + 1)); } if (target.Length > 0) SendIfConnected("MODE " + target + " +b " + mask); break; }
            case "ns": case "nickserv": if (arg.Length > 0) SendNickServCompat(arg); break;
            case "cs": case "chanserv": if (arg.Length > 0) SendServiceCommand("ChanServ", arg); break;
            case "os": case "operserv": if (arg.Length > 0) SendServiceCommand("OperServ", arg); break;
            case "botserv": case "bs": if (arg.Length > 0) SendServiceCommand("BotServ", arg); break;
            case "ms": case "memoserv": if (arg.Length > 0) SendServiceCommand("MemoServ", arg); break;
            case "hs": case "hostserv": if (arg.Length > 0) SendServiceCommand("HostServ", arg); break;
            case "register": RegisterNickname(); break;
            // With an argument it forwards IDENTIFY to NickServ; without one it falls back to
            // IdentifyAccount.
            case "identify": if (arg.Length > 0) SendNickServCompat("IDENTIFY " + arg); else IdentifyAccount(); break;
            case "rootadmin":
                ShowServerRootAdminDialog();
                break;
            // The text is sent as typed, except that SendRaw strips any CR and LF characters.
            case "quote": case "raw": if (arg.Length > 0) SendIfConnected(arg); break;
            case "clear": _buffers[_activeTarget].Clear(); RenderActiveBuffer(); break;
            // A port written as "+6697" gives port 6697 with TLS on. An invalid or out-of-range
            // port keeps the saved one, and TLS stays on if the settings already have it.
            // _manualDisconnect is true only while the old link is torn down and is cleared before
            // ConnectAsync. The new server is stored in the in-memory settings only.
            case "server": { if (arg.Length == 0) break; var bits = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries); var server = bits[0]; var port = _settings.Port; if (bits.Length > 1 && int.TryParse(bits[1].TrimStart('+'), out var parsedPort) && parsedPort > 0 && parsedPort <= 65535) port = parsedPort; var tls = (bits.Length > 1 && bits[1].StartsWith('+')) || _settings.UseTls; _manualDisconnect = true; if (_connected) SendRaw("QUIT :Changing server"); DisconnectInternal(); _settings.Server = server; _settings.Port = port; _settings.UseTls = tls; _manualDisconnect = false; _ = ConnectAsync(); break; }
            // Open channel names are recorded for rejoin first, deduplicated case-insensitively,
            // because disconnecting may remove them.
            case "reconnect": _pendingRejoinChannels.Clear(); _pendingRejoinChannels.AddRange(_mdiWindows.Keys.Where(x => x.StartsWith('#')).Distinct(StringComparer.OrdinalIgnoreCase)); _manualDisconnect = false; DisconnectInternal(); _ = ConnectAsync(); break;
            // With no reason given, "Leaving dIRC" is sent as the quit message.
            case "quit": _manualDisconnect = true; SendIfConnected("QUIT" + (arg.Length > 0 ? " :" + arg : " :Leaving dIRC")); DisconnectInternal(); break;
            default: Append(_activeTarget, "*** Unknown command: /" + cmd, System.Windows.Media.Brushes.DarkRed); break;
        }
    }
    /// <summary>
    /// Moves a query to a new nick. It returns early for blank or case-equal names, channels,
    /// Status, and nicks without a buffer. The transcript, history, unread flag, visibility and
    /// active state are captured first, because CloseTarget discards them.
    /// </summary>
    private void RenameQueryTarget(string oldNick, string newNick)
    {
        if (string.IsNullOrWhiteSpace(oldNick) || string.IsNullOrWhiteSpace(newNick) || oldNick.Equals(newNick, StringComparison.OrdinalIgnoreCase)) return;
        if (oldNick.StartsWith('#') || oldNick.Equals("Status", StringComparison.OrdinalIgnoreCase) || !_buffers.ContainsKey(oldNick)) return;
        var active = _activeTarget.Equals(oldNick, StringComparison.OrdinalIgnoreCase);
        var unread = _unreadTargets.Contains(oldNick);
        var visible = _mdiWindows.TryGetValue(oldNick, out var oldWin) && oldWin.Frame.Visible;
        var oldLines = _buffers[oldNick].ToList();
        var history = _inputHistory.TryGetValue(oldNick, out var h) ? h.ToList() : null;

        // Passing true sends no PART here, since CloseTarget only parts targets that start with
        // '#'.
        CloseTarget(oldNick, true);
        EnsureTarget(newNick);
        if (_buffers.TryGetValue(newNick, out var newLines))
        {
            // The old lines go in front of any lines the new nick already had. The result is
            // trimmed to the newest 3000: 2900 old plus 200 new gives 3100, so the first 100 are
            // dropped.
            newLines.InsertRange(0, oldLines);
            if (newLines.Count > 3000) newLines.RemoveRange(0, newLines.Count - 3000);
        }
        // Setting the index to the count puts history navigation just past the newest entry.
        if (history != null) { _inputHistory[newNick] = history; _inputHistoryIndex[newNick] = history.Count; }
        if (unread) _unreadTargets.Add(newNick);
        // SwitchTarget handles showing the window itself. Otherwise only the earlier visibility is
        // restored and the transcript redrawn.
        if (active) { SwitchTarget(newNick); return; }
        if (visible && _mdiWindows.TryGetValue(newNick, out var newWin)) newWin.Frame.Visible = true;
        UpdateSwitchbarVisuals(); RenderTargetTranscriptOnly(newNick);
    }
    /// <summary>
    /// Sends a PRIVMSG without opening a window. Without a buffer for the target, the echo goes to
    /// the active window as "-&gt; *target* message".
    /// </summary>
    private void SendMessageWithoutOpeningQuery(string target, string message)
    {
        if (!_connected) { Append("Status", "*** Not connected.", System.Windows.Media.Brushes.DarkRed); SwitchTarget("Status"); return; }
        SendRaw("PRIVMSG " + target + " :" + message);
        if (_buffers.ContainsKey(target)) Append(target, "<" + _currentNick + "> " + message, System.Windows.Media.Brushes.Black);
        else Append(_activeTarget, "-> *" + target + "* " + message, System.Windows.Media.Brushes.Black);
    }
    private void SendJoin(string channel, string key = "")
    {
        // Takes the channel out of _closingChannelTargets before the JOIN is sent. A blank key
        // adds nothing.
        if (string.IsNullOrWhiteSpace(channel)) return; _closingChannelTargets.Remove(channel);
        var line = "JOIN " + channel.Trim(); if (!string.IsNullOrWhiteSpace(key)) line += " " + key.Trim(); SendIfConnected(line);
    }
    /// <summary>
    /// Needs a target followed by text. The text becomes the trailing parameter.
    /// </summary>
    private void SendTwoPart(string cmd, string arg) { var sp = arg.IndexOf(' '); if (sp > 0) SendIfConnected(cmd + " " + arg.Substring(0, sp) + " :" + arg.Substring(sp + 1)); }
    /// <summary>
    /// Returns the first space-separated word, or "" when there is none.
    /// </summary>
    private static string First(string value) => value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    /// <summary>
    /// When offline it writes the notice to Status and switches to that window instead of sending.
    /// </summary>
    private void SendIfConnected(string raw) { if (_connected) SendRaw(raw); else { Append("Status", "*** Not connected.", System.Windows.Media.Brushes.DarkRed); SwitchTarget("Status"); } }
    /// <summary>
    /// Refuses to send to Status. It creates the target's buffer, window and button if missing,
    /// then echoes the line locally.
    /// </summary>
    private void SendChat(string target, string text)
    {
        if (!_connected) { Append("Status", "*** Not connected.", System.Windows.Media.Brushes.DarkRed); SwitchTarget("Status"); return; }
        if (target == "Status") { Append("Status", "*** Join a channel or open a query first.", System.Windows.Media.Brushes.DarkRed); return; }
        EnsureTarget(target); SendRaw("PRIVMSG " + target + " :" + text); Append(target, "<" + _currentNick + "> " + text, System.Windows.Media.Brushes.Black);
    }
    /// <summary>
    /// Lines are silently dropped when there is no writer. The lock keeps callers from interleaving
    /// output, and removing CR and LF keeps one call to one protocol line. Write errors are
    /// swallowed.
    /// </summary>
    private void SendRaw(string line) { if (_writer is null) return; lock (_sendLock) { try { _writer.WriteLine(line.Replace("\r", "").Replace("\n", "")); } catch { } } }
    /// <summary>
    /// Calling it again for an existing target adds nothing. Status gets a buffer and window but
    /// never a switchbar button.
    /// </summary>
    private void EnsureTarget(string target)
    {
        if (!_buffers.ContainsKey(target)) _buffers[target] = new List<ChatLine>();
        EnsureMdiTargetWindow(target);
        if (_switchButtons.ContainsKey(target) || target == "Status") return;
        var button = new Button { Style = (Style)FindResource("MircSwitchButton"), CommandParameter = target, Content = CreateSwitchButtonContent(target) };
        button.Click += (_, _) => HandleSwitchButtonClick(target);
        button.MouseRightButtonUp += (_, _) => ShowTargetContextMenu(target, button);
        SwitchBar.Children.Add(button); _switchButtons[target] = button; UpdateSwitchbarVisuals();
    }
    private System.Windows.UIElement CreateSwitchButtonContent(string target)
    {
        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Channels get the channel icon; Status and queries share the status icon.
        var iconName = target.StartsWith('#') ? "switch-channel.png" : "switch-status.png";
        panel.Children.Add(new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/" + iconName)), Width = 16, Height = 16, Stretch = System.Windows.Media.Stretch.None, SnapsToDevicePixels = true, Margin = new System.Windows.Thickness(0, 0, 3, 0) });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = target, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontFamily = new System.Windows.Media.FontFamily("Tahoma"), FontSize = 11 });
        return panel;
    }
    private void ShowTargetContextMenu(string target, System.Windows.FrameworkElement button)
    {
        var menu = NewContextMenu();
        // Shows the window, takes it out of maximized state if needed, and makes it active.
        AddMenu(menu, "Restore", (_, _) => { var w = EnsureMdiTargetWindow(target); w.Frame.Visible = true; if (w.Maximized) ToggleTargetMax(target); SwitchTarget(target); });
        AddMenu(menu, "Minimize", (_, _) => MinimizeTargetWindow(target));
        AddMenu(menu, "Maximize / Restore", (_, _) => { SwitchTarget(target); ToggleTargetMax(target); });
        menu.Items.Add(new System.Windows.Controls.Separator());
        if (target.StartsWith('#'))
        {
            AddMenu(menu, "Rejoin", (_, _) => SendJoin(target));
            AddMenu(menu, "Part", (_, _) => SendIfConnected("PART " + target));
            // A case-insensitive check keeps duplicate favorites out, and settings are saved only
            // when one is added.
            AddMenu(menu, "Add to Favorites", (_, _) => { if (!_settings.FavoriteChannels.Contains(target, StringComparer.OrdinalIgnoreCase)) { _settings.FavoriteChannels.Add(target); SaveSettings(); } });
            menu.Items.Add(new System.Windows.Controls.Separator());
        }
        AddMenu(menu, "Clear", (_, _) => { _buffers[target].Clear(); RenderTargetWindow(target); });
        if (target != "Status") AddMenu(menu, "Close", (_, _) => CloseTarget(target));
        menu.PlacementTarget = button; menu.IsOpen = true;
    }
    /// <summary>
    /// For channels it first drops rejoin, keep-open and minimize-on-join marks. When parting while
    /// connected, the channel is marked as closing and a PART is sent only if it is in
    /// _joinedChannels. With sendPart false the closing mark is cleared. All per-target state is
    /// then removed and the MDI frame disposed.
    /// </summary>
    private void CloseTarget(string target, bool sendPart = true)
    {
        var active = _activeTarget.Equals(target, StringComparison.OrdinalIgnoreCase);
        if (target.StartsWith('#'))
        {
            _pendingRejoinChannels.RemoveAll(x => x.Equals(target, StringComparison.OrdinalIgnoreCase));
            _keepOpenAfterPart.Remove(target);
            _minimizeOnJoinChannels.Remove(target);
            if (sendPart && _connected)
            {
                _closingChannelTargets.Add(target);
                if (_joinedChannels.Contains(target)) SendRaw("PART " + target);
            }
            else if (!sendPart) _closingChannelTargets.Remove(target);
            _joinedChannels.Remove(target);
        }
        if (_switchButtons.TryGetValue(target, out var b)) { SwitchBar.Children.Remove(b); _switchButtons.Remove(target); }
        _unreadTargets.Remove(target);
        _buffers.Remove(target); _channelUsers.Remove(target); _topics.Remove(target); _inputHistory.Remove(target); _inputHistoryIndex.Remove(target);
        if (_mdiWindows.TryGetValue(target, out var window)) { NativeWorkspace.Controls.Remove(window.Frame); window.Frame.Dispose(); _mdiWindows.Remove(target); }
        if (_visiblePrivateTarget != null && _visiblePrivateTarget.Equals(target, StringComparison.OrdinalIgnoreCase)) _visiblePrivateTarget = null;
        if (active)
        {
            // Falls back to Status when the last non-query target no longer has a buffer.
            var next = _lastNonQueryTarget; if (!_buffers.ContainsKey(next)) next = "Status"; SwitchTarget(next);
        }
        UpdateSwitchbarVisuals();
    }
}
