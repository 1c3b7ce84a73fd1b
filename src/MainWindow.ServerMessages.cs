/*
 * Handles each raw line from the IRC server. PING is answered at once; every other line is split
 * by ParseLine into prefix, command and parameters, and a switch on the command updates the
 * window's shared state (_joinedChannels, _channelUsers, _buffers, _topics, _currentNick) and
 * appends colored text to a buffer. Most channel-bound events and replies are dropped unless the
 * channel is both in _joinedChannels and has a buffer. Nick list entries may carry a mode prefix
 * such as @ or +, so nick comparisons trim those characters first. Numerics with no case of their
 * own reach the default branch, which shows only those numbered 400 or above, as errors in Status.
 */
using System;
using System.Linq;
using Brushes = System.Windows.Media.Brushes;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace dIRC;

public partial class MainWindow
{
    /// <summary>
    /// Runs once per received line; the sender nick derived from the prefix is the actor for JOIN,
    /// PART, QUIT, NICK, MODE and messages, while KICK targets the nick in parameters[1].
    /// </summary>
    private void HandleIrcLine(string line)
    {
        // Checked before parsing so keepalives cost nothing; line[5..] keeps everything after
        // "PING ", e.g. "PING :abc" is answered with "PONG :abc".
        if (line.StartsWith("PING ", StringComparison.OrdinalIgnoreCase)) { SendRaw("PONG " + line[5..]); return; }
        ParseLine(line, out var prefix, out var command, out var parameters);
        var senderNick = NickFromPrefix(prefix);

        switch (command)
        {
            // Welcome reply: _registeredSession is set here and later read by the 433 branch, and
            // parameters[0] is the nick the server actually assigned.
            case "001":
                _registeredSession = true;
                if (parameters.Count > 0) _currentNick = parameters[0];
                RefreshNicknameCaptions();
                Append("Status", $"*** Connected to the {_networkName} IRC Network as {_currentNick}", Brushes.Green);
                StatusText.Text = "Connected as " + _currentNick;
                if (_pendingRejoinChannels.Count > 0)
                {
                    // The queue is copied to a de-duplicated array before Clear, so a channel
                    // queued twice in different case is joined once and clearing does not disturb
                    // the loop.
                    var rejoinChannels = _pendingRejoinChannels.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    _pendingRejoinChannels.Clear();
                    foreach (var c in rejoinChannels) SendJoin(c);
                }
                break;
            case "005": HandleISupport(parameters); break;
            case "JOIN":
                if (parameters.Count == 0) break;
                var joinedChannel = parameters[0];
                // Our own JOIN opens the channel; another user's JOIN only updates an existing
                // channel.
                if (senderNick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase))
                {
                    // A channel closed while its join was still pending is parted as soon as the
                    // server confirms it, instead of opening a window.
                    if (_closingChannelTargets.Contains(joinedChannel)) { _joinedChannels.Remove(joinedChannel); SendRaw("PART " + joinedChannel); break; }
                    _joinedChannels.Add(joinedChannel); EnsureTarget(joinedChannel); EnsureUserSet(joinedChannel); UpsertUser(joinedChannel, senderNick);
                    Append(joinedChannel, $"* Now talking in {joinedChannel}", Brushes.Green);
                    // Remove both tests and consumes the minimize request, so only this one join
                    // opens hidden and later joins switch to the window as usual.
                    if (_minimizeOnJoinChannels.Remove(joinedChannel))
                    {
                        if (_mdiWindows.TryGetValue(joinedChannel, out var joinedMdi))
                            joinedMdi.Frame.Visible = false;
                    }
                    else SwitchTarget(joinedChannel);
                }
                else if (_joinedChannels.Contains(joinedChannel) && _buffers.ContainsKey(joinedChannel))
                {
                    EnsureUserSet(joinedChannel); UpsertUser(joinedChannel, senderNick); Append(joinedChannel, $"* {senderNick} has joined {joinedChannel}", Brushes.Green);
                }
                RefreshNickList();
                break;
            case "PART":
                if (parameters.Count == 0) break;
                var partChannel = parameters[0]; var partReason = parameters.Count > 1 ? parameters[1] : "";
                var isCurrentUserPart = senderNick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase);
                // The else binds to the inner if: when the channel has a user set, our own PART
                // empties it and another user's PART removes that nick, e.g. "@alice" matches
                // sender "alice".
                if (_channelUsers.TryGetValue(partChannel, out var partUsers))
                    if (isCurrentUserPart) partUsers.Clear();
                    else partUsers.RemoveWhere(x => x.TrimStart('@', '+', '%', '&', '~').Equals(senderNick, StringComparison.OrdinalIgnoreCase));
                // Our own PART ends one of three ways: a close already in progress finishes
                // silently, a keep-open request shows the part message but leaves the window, and
                // otherwise CloseTarget removes the window.
                if (isCurrentUserPart)
                {
                    _joinedChannels.Remove(partChannel);
                    if (_closingChannelTargets.Remove(partChannel))
                    {
                        // Also cleared here so a leftover keep-open flag cannot affect a later
                        // PART of the same channel.
                        _keepOpenAfterPart.Remove(partChannel);
                        RefreshNickList();
                        break;
                    }
                    if (_keepOpenAfterPart.Remove(partChannel))
                    {
                        if (_buffers.ContainsKey(partChannel))
                            Append(partChannel, $"* {senderNick} has left {partChannel}" + (partReason.Length > 0 ? $" ({partReason})" : ""), Brushes.Green);
                        RefreshNickList();
                        break;
                    }
                    CloseTarget(partChannel); RefreshNickList(); break;
                }
                else if (_joinedChannels.Contains(partChannel) && _buffers.ContainsKey(partChannel)) Append(partChannel, $"* {senderNick} has left {partChannel}" + (partReason.Length > 0 ? $" ({partReason})" : ""), Brushes.Green);
                RefreshNickList();
                break;
            case "KICK":
                // Needs at least the channel and the kicked nick; the reason in parameters[2] is
                // optional.
                if (parameters.Count < 2) break;
                var kickChannel = parameters[0]; var kicked = parameters[1]; var kickReason = parameters.Count > 2 ? parameters[2] : "";
                var isCurrentUserKick = kicked.Equals(_currentNick, StringComparison.OrdinalIgnoreCase);
                if (_channelUsers.TryGetValue(kickChannel, out var kickUsers))
                    if (isCurrentUserKick) kickUsers.Clear();
                    else kickUsers.RemoveWhere(x => x.TrimStart('@', '+', '%', '&', '~').Equals(kicked, StringComparison.OrdinalIgnoreCase));
                // Being kicked drops the channel from _joinedChannels but does not close its
                // window, so the kick message below is still shown because only _buffers is
                // checked.
                if (isCurrentUserKick) _joinedChannels.Remove(kickChannel);
                if (_buffers.ContainsKey(kickChannel)) Append(kickChannel, $"* {kicked} was kicked by {senderNick}" + (kickReason.Length > 0 ? $" ({kickReason})" : ""), Brushes.DarkRed);
                RefreshNickList();
                break;
            // QUIT names no channel, so every channel's user set is scanned over a ToArray
            // snapshot, and the quit message appears only in channels where the nick was listed.
            case "QUIT": var quitReason = parameters.Count > 0 ? parameters[0] : ""; foreach (var ch in _channelUsers.ToArray()) if (ch.Value.Any(x => x.TrimStart('@', '+', '%', '&', '~').Equals(senderNick, StringComparison.OrdinalIgnoreCase))) { ch.Value.RemoveWhere(x => x.TrimStart('@', '+', '%', '&', '~').Equals(senderNick, StringComparison.OrdinalIgnoreCase)); Append(ch.Key, $"* {senderNick} has quit IRC" + (quitReason.Length > 0 ? $" ({quitReason})" : ""), Brushes.Green); } RefreshNickList(); break;
            case "NICK":
                if (parameters.Count == 0) break;
                // The old entry is replaced rather than edited so its mode prefix survives: "@bob"
                // becoming "robert" is stored as "@robert" via PrefixOf.
                var newNick = parameters[0]; foreach (var ch in _channelUsers.ToArray()) { var old = ch.Value.FirstOrDefault(x => x.TrimStart('@', '+', '%', '&', '~').Equals(senderNick, StringComparison.OrdinalIgnoreCase)); if (old != null) { ch.Value.Remove(old); UpsertUser(ch.Key, PrefixOf(old) + newNick); Append(ch.Key, $"* {senderNick} is now known as {newNick}", Brushes.Green); } }
                // Compared against _currentNick before the next line changes it; swapping the two
                // lines would make our own rename look like someone else's.
                var isCurrentUser = senderNick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase);
                if (isCurrentUser) { _currentNick = newNick; RefreshNicknameCaptions(); StatusText.Text = "Connected as " + _currentNick; }
                // Keeps the reply target pointing at the same person after they rename.
                if (_lastPrivateSender != null && _lastPrivateSender.Equals(senderNick, StringComparison.OrdinalIgnoreCase)) _lastPrivateSender = newNick;
                // Only other users' query windows are renamed; our own rename does not rename a
                // query.
                if (!isCurrentUser)
                    RenameQueryTarget(senderNick, newNick);
                RefreshNickList();
                break;
            case "MODE":
                // Only targets starting with '#' are treated as channel modes here; any other
                // target is shown only when it is our own nick.
                if (parameters.Count >= 2 && parameters[0].StartsWith('#'))
                {
                    if (!_joinedChannels.Contains(parameters[0]) || !_buffers.ContainsKey(parameters[0])) break;
                    Append(parameters[0], $"* {senderNick} sets mode {string.Join(' ', parameters.Skip(1))}", Brushes.Green);
                    // ApplyModeToNickList receives the full parameter list, channel included.
                    ApplyModeToNickList(parameters);
                }
                else if (parameters.Count >= 2 && parameters[0].Equals(_currentNick, StringComparison.OrdinalIgnoreCase))
                    Append("Status", $"*** {senderNick} sets mode {string.Join(' ', parameters.Skip(1))}", Brushes.DarkBlue);
                break;
            case "TOPIC":
                if (parameters.Count < 2 || !_joinedChannels.Contains(parameters[0]) || !_buffers.ContainsKey(parameters[0])) break;
                // The topic is stored before UpdateChildTitle so the window title shows the new
                // text.
                _topics[parameters[0]] = parameters[1]; Append(parameters[0], $"* {senderNick} changes topic to '{parameters[1]}'", Brushes.Green); UpdateChildTitle(); break;
            // parameters[1] is the channel we are invited to; nothing is joined automatically.
            case "INVITE": if (parameters.Count >= 2) Append("Status", $"*** {senderNick} invites you to {parameters[1]}", Brushes.DarkBlue); break;
            case "PRIVMSG":
                if (parameters.Count < 2) break;
                var target = parameters[0];
                var text = parameters[1];
                // A null result means a private message: the buffer is named after the sender and
                // EnsureTarget creates the query window; channel messages for channels not joined
                // or without a buffer are dropped.
                var channelTarget = ChannelTargetFromMessageTarget(target);
                var bufferName = channelTarget ?? senderNick;
                if (channelTarget == null)
                {
                    _lastPrivateSender = senderNick;
                    EnsureTarget(bufferName);
                }
                else if (!_joinedChannels.Contains(channelTarget) || !_buffers.ContainsKey(channelTarget))
                {
                    break;
                }
                // CTCP text is framed by character code 1 at both ends; "\x01ACTION waves\x01"
                // loses the frame, then ctcp[7..] drops "ACTION " to show "* bob waves".
                if (text.Length >= 2 && text[0] == 1 && text[^1] == 1)
                {
                    var ctcp = text[1..^1];
                    if (ctcp.StartsWith("ACTION ", StringComparison.OrdinalIgnoreCase)) Append(bufferName, $"* {senderNick} " + ctcp[7..], Brushes.Purple);
                    else HandleCtcpRequest(senderNick, bufferName, ctcp);
                }
                else Append(bufferName, $"<{senderNick}> {text}", Brushes.Black);
                break;
            case "NOTICE":
                if (parameters.Count < 2) break;
                var notice = parameters[1];
                // CTCP-framed notices, typically CTCP replies, go to Status in brackets with the
                // frame removed.
                if (notice.Length >= 2 && notice[0] == 1 && notice[^1] == 1) Append("Status", $"[{senderNick} {notice[1..^1]}]", Brushes.DarkBlue);
                else
                {
                    // Notices not aimed at a channel fall back to the Status window.
                    var noticeTarget = ChannelTargetFromMessageTarget(parameters[0]);
                    Append(noticeTarget ?? "Status", $"-{senderNick}- {notice}", Brushes.DarkBlue);
                }
                break;
            // Shows the last parameter, or the whole raw line when ERROR carries none.
            case "ERROR": Append("Status", "*** " + (parameters.Count > 0 ? parameters[^1] : line), Brushes.DarkRed); break;
            // In numeric replies parameters[0] is our own nick, so the channel sits in
            // parameters[1] for this and the following channel replies.
            case "324": if (parameters.Count >= 3 && _joinedChannels.Contains(parameters[1]) && _buffers.ContainsKey(parameters[1])) Append(parameters[1], "* Channel modes: " + string.Join(' ', parameters.Skip(2)), Brushes.Green); break;
            // Values that fail long.TryParse suppress the line rather than showing a bad date.
            case "329": if (parameters.Count >= 3 && _joinedChannels.Contains(parameters[1]) && _buffers.ContainsKey(parameters[1]) && long.TryParse(parameters[2], out var created)) Append(parameters[1], "* Channel created: " + UnixTimeText(created), Brushes.Green); break;
            // An empty stored topic records that none is set, and the title is refreshed to match.
            case "331": if (parameters.Count >= 2 && _joinedChannels.Contains(parameters[1]) && _buffers.ContainsKey(parameters[1])) { _topics[parameters[1]] = ""; Append(parameters[1], "* No topic is set", Brushes.Green); UpdateChildTitle(); } break;
            case "332": if (parameters.Count >= 3 && _joinedChannels.Contains(parameters[1]) && _buffers.ContainsKey(parameters[1])) { _topics[parameters[1]] = parameters[2]; Append(parameters[1], $"* Topic is '{parameters[2]}'", Brushes.Green); UpdateChildTitle(); } break;
            case "333": if (parameters.Count >= 4 && _joinedChannels.Contains(parameters[1]) && _buffers.ContainsKey(parameters[1]) && long.TryParse(parameters[3], out var ts)) Append(parameters[1], $"* Topic set by {parameters[2]} on {UnixTimeText(ts)}", Brushes.Green); break;
            // A NAMES reply lists the channel in parameters[2] and space-separated nicks, with
            // mode prefixes, in parameters[3]; each is upserted, so repeated 353 lines for one
            // channel add to the same set.
            case "353":
                if (parameters.Count < 4)
                {
                    break;
                }

                {
                    var channelName = parameters[2];
                    if (!_joinedChannels.Contains(channelName) || !_buffers.ContainsKey(channelName))
                    {
                        break;
                    }

                    EnsureUserSet(channelName);
                    foreach (var nick in parameters[3].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        UpsertUser(channelName, nick);
                    }

                    RefreshNickList();
                    break;
                }
            case "301": if (parameters.Count >= 3) Append("Status", $"*** {parameters[1]} is away: {parameters[2]}", Brushes.DarkBlue); break;
            case "307": if (parameters.Count >= 2) Append("Status", $"*** {parameters[1]} is a registered nickname", Brushes.DarkBlue); break;
            case "311": if (parameters.Count >= 6) Append("Status", $"*** {parameters[1]} is {parameters[2]}@{parameters[3]} ({parameters[5]})", Brushes.DarkBlue); break;
            case "312": if (parameters.Count >= 4) Append("Status", $"*** {parameters[1]} using {parameters[2]} ({parameters[3]})", Brushes.DarkBlue); break;
            case "313": if (parameters.Count >= 2) Append("Status", $"*** {parameters[1]} {parameters[^1]}", Brushes.DarkBlue); break;
            // The sign-on time is optional: it is shown only when a fourth parameter parses as a
            // number.
            case "317": if (parameters.Count >= 3) { var idleSignon = parameters.Count >= 4 && long.TryParse(parameters[3], out var idleSignonValue) ? ", signed on " + UnixTimeText(idleSignonValue) : ""; Append("Status", $"*** {parameters[1]} idle {parameters[2]} seconds{idleSignon}", Brushes.DarkBlue); } break;
            case "318": if (parameters.Count >= 2) Append("Status", "*** End of WHOIS for " + parameters[1], Brushes.DarkBlue); break;
            case "319": if (parameters.Count >= 3) Append("Status", $"*** {parameters[1]} on {parameters[2]}", Brushes.DarkBlue); break;
            case "320": if (parameters.Count >= 3) Append("Status", $"*** {parameters[1]} {parameters[2]}", Brushes.DarkBlue); break;
            case "330": if (parameters.Count >= 3) Append("Status", $"*** {parameters[1]} is logged in as {parameters[2]}", Brushes.DarkBlue); break;
            case "335": if (parameters.Count >= 2) Append("Status", $"*** {parameters[1]} {parameters[^1]}", Brushes.DarkBlue); break;
            case "338": if (parameters.Count >= 3) Append("Status", $"*** {parameters[1]} is actually {parameters[2]}", Brushes.DarkBlue); break;
            case "378": case "379": case "671": if (parameters.Count >= 2) Append("Status", $"*** {parameters[1]} {parameters[^1]}", Brushes.DarkBlue); break;
            case "302": if (parameters.Count >= 2) Append("Status", "*** USERHOST: " + parameters[^1], Brushes.DarkBlue); break;
            case "303": if (parameters.Count >= 2) Append("Status", "*** ISON: " + parameters[^1], Brushes.DarkBlue); break;
            case "315": if (parameters.Count >= 2) Append("Status", "*** End of WHO list for " + parameters[1], Brushes.DarkBlue); break;
            case "352": if (parameters.Count >= 8) Append("Status", $"*** WHO {parameters[5]} {parameters[2]}@{parameters[3]} on {parameters[1]} ({parameters[6]}) {parameters[7]}", Brushes.DarkBlue); break;
            case "314": if (parameters.Count >= 6) Append("Status", $"*** WHOWAS {parameters[1]} was {parameters[2]}@{parameters[3]} ({parameters[5]})", Brushes.DarkBlue); break;
            case "369": if (parameters.Count >= 2) Append("Status", "*** End of WHOWAS for " + parameters[1], Brushes.DarkBlue); break;
            case "351": if (parameters.Count >= 4) Append("Status", $"*** Server version: {parameters[1]} {parameters[2]} ({parameters[3]})", Brushes.DarkBlue); break;
            case "391": if (parameters.Count >= 3) Append("Status", $"*** Server time {parameters[1]}: {parameters[2]}", Brushes.DarkBlue); break;
            case "221": if (parameters.Count >= 2) Append("Status", $"*** User modes: {parameters[1]}", Brushes.DarkBlue); break;
            // Server statistics replies end in readable text, so only the last parameter is shown.
            case "251": case "252": case "253": case "254": case "255": case "265": case "266": if (parameters.Count > 0) Append("Status", "*** " + parameters[^1], Brushes.DarkBlue); break;
            case "256": case "257": case "258": case "259": if (parameters.Count > 0) Append("Status", "*** " + parameters[^1], Brushes.DarkBlue); break;
            case "364": if (parameters.Count >= 4) Append("Status", $"*** LINK {parameters[1]} via {parameters[2]} {parameters[3]}", Brushes.DarkBlue); break;
            case "365": if (parameters.Count > 0) Append("Status", "*** " + parameters[^1], Brushes.DarkBlue); break;
            case "371": case "374": case "242": if (parameters.Count > 0) Append("Status", parameters[^1], Brushes.DarkBlue); break;
            case "305": case "306": if (parameters.Count > 0) Append("Status", "*** " + parameters[^1], Brushes.DarkBlue); break;
            case "341": if (parameters.Count >= 3) Append("Status", "*** Inviting " + parameters[1] + " to " + parameters[2], Brushes.DarkBlue); break;
            case "367": if (parameters.Count >= 3 && _joinedChannels.Contains(parameters[1]) && _buffers.ContainsKey(parameters[1])) Append(parameters[1], $"* Ban: {parameters[2]}" + (parameters.Count >= 4 ? $" set by {parameters[3]}" : ""), Brushes.Green); break;
            case "368": if (parameters.Count >= 2 && _joinedChannels.Contains(parameters[1]) && _buffers.ContainsKey(parameters[1])) Append(parameters[1], "* End of channel ban list", Brushes.Green); break;
            // LIST entries are collected only while a channel list view exists; rows whose user
            // count is not an integer are skipped.
            case "322": if (_channelListView != null && parameters.Count >= 4 && int.TryParse(parameters[2], out var users)) _channelListView.Items.Add(new ChannelListItem(parameters[1], users, parameters[3])); break;
            // Message of the day lines get a fresh brush for each line.
            case "372": case "375": case "376": if (parameters.Count > 0) Append("Status", parameters[^1], new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7f, 0, 0))); break;
            case "381": _isServerRootAdmin = true; StatusRight.Text = "ROOT ADMIN"; Append("Status", "*** Server Root Admin mode is ACTIVE.", Brushes.DarkGreen); break;
            // The account name is saved into _settings as well as the session field, while the
            // message is shown whenever any parameter exists.
            case "900": if (parameters.Count >= 3) { _loggedInAccount = parameters[2]; _settings.AccountName = parameters[2]; } if (parameters.Count > 0) Append("Status", "*** " + parameters[^1], Brushes.DarkGreen); break;
            // The logged-in account is cleared even when the reply carries no text.
            case "901": _loggedInAccount = null; if (parameters.Count > 0) Append("Status", "*** " + parameters[^1], Brushes.DarkBlue); break;
            // Nick in use: before registration the alternate nick is tried once; if that is not
            // possible, the Status input is prefilled with "/nick " so the user can type another.
            case "433":
                // Filled from settings only when empty, so an earlier requested nick is kept.
                if (string.IsNullOrWhiteSpace(_requestedNick))
                    _requestedNick = _settings.Nick;
                var failedNick = parameters.Count >= 2 ? parameters[1] : _currentNick;
                Append("Status", $"*** Nickname {failedNick} is already in use.", Brushes.DarkRed);
                // The alternate nick is skipped when it is blank, was already tried, or is the
                // very nick just rejected, e.g. AltNick "bob" after "bob" failed.
                if (!_registeredSession &&
                    !_triedAlternateNick &&
                    !string.IsNullOrWhiteSpace(_settings.AltNick) &&
                    !_settings.AltNick.Equals(failedNick, StringComparison.OrdinalIgnoreCase))
                {
                    _triedAlternateNick = true;
                    _currentNick = _settings.AltNick;
                    RefreshNicknameCaptions();
                    Append("Status", $"*** Trying alternative nickname {_currentNick}.", Brushes.DarkBlue);
                    SendRaw("NICK " + _currentNick);
                    break;
                }
                // After registration a 433 only follows a manual nick change, so the message above
                // is enough.
                if (_registeredSession) break;
                SwitchTarget("Status");
                if (_mdiWindows.TryGetValue("Status", out var statusWindow))
                {
                    statusWindow.Input.Text = "/nick ";
                    // Puts the caret after "/nick " so typing continues the command.
                    statusWindow.Input.SelectionStart = statusWindow.Input.Text.Length;
                    statusWindow.Input.Focus();
                }
                break;
            // End-of-names and end-of-list replies are consumed here with no output.
            case "366":
            case "323":
                break;
            default:
                // Any numeric reply of 400 or above, e.g. 482, shows its last parameter as an
                // error; non-numeric commands and lower numerics are ignored.
                if (int.TryParse(command, out var num) && num >= 400) Append("Status", "*** " + (parameters.Count > 0 ? parameters[^1] : line), Brushes.DarkRed);
                break;
        }
    }
}
