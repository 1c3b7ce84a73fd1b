/*
 * Keeps one chat buffer per conversation target, such as the status window, channels and private
 * queries, and mirrors those buffers into per-target child windows and switchbar buttons. Incoming
 * text enters through Append, which stores a timestamped line, trims the buffer, marks unread
 * state and then either appends the line or re-renders the whole transcript in a WinForms
 * RichTextBox. mIRC control codes are turned into formatted runs by two parallel parsers, one for
 * the native box and one for a WPF Paragraph. Switching sets _activeTarget, clears its unread mark
 * and refreshes titles, button visuals and focus. The file also parses raw IRC lines and tracks
 * per-channel users, where each entry is a nick with its mode prefixes kept in the order of
 * _nickPrefixSymbols.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace dIRC
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Modifier priority is Alt (only on the Status button), then Shift, then Control, then a
        /// plain click. Alt on any other button does nothing special and falls through to the Shift
        /// and Control checks.
        /// </summary>
        private void HandleSwitchButtonClick(string target)
        {
            ModifierKeys modifiers = Keyboard.Modifiers;

            if (target.Equals("Status", StringComparison.OrdinalIgnoreCase) &&
                (modifiers & ModifierKeys.Alt) != 0)
            {
                // Alt+Status toggles every other switchbar button together. If even one is
                // visible, all of them collapse; only when all are already collapsed do they all
                // reappear.
                Button[] secondaryButtons = _switchButtons
                    .Where(x => !x.Key.Equals("Status", StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Value)
                    .ToArray();

                bool hide = secondaryButtons.Any(x => x.Visibility == Visibility.Visible);

                foreach (Button secondaryButton in secondaryButtons)
                    secondaryButton.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;

                return;
            }

            if ((modifiers & ModifierKeys.Shift) != 0)
            {
                CloseTargetWindow(target);
                return;
            }

            if ((modifiers & ModifierKeys.Control) != 0)
            {
                MinimizeTargetWindow(target);
                return;
            }

            ActivateSwitchTarget(target);
        }

        private void ActivateSwitchTarget(string target)
        {
            EnsureMdiTargetWindow(target);
            SwitchTarget(target);
        }

        private void SwitchTarget(string target)
        {
            // The target must exist before it becomes active, because the steps below read its
            // title, window and buffer.
            EnsureTarget(target);

            _activeTarget = target;
            // Clearing the unread mark before UpdateSwitchbarVisuals makes the button lose its red
            // bold style during this same switch.
            _unreadTargets.Remove(target);

            // Queries never become _lastNonQueryTarget, so ActivateUnderlyingTarget and
            // RenderBuffer can fall back to the last channel or Status.
            if (!IsQueryTarget(target))
                _lastNonQueryTarget = target;

            WindowTitle.Text = TargetWindowTitle(target);
            UpdateChildTitle();
            UpdateSwitchbarVisuals();

            MdiTargetWindow window = EnsureMdiTargetWindow(target);

            SyncLegacyAliases(target);
            window.Frame.Visible = true;
            window.Frame.BringToFront();
            RefreshMdiCaptionStates();
            RenderTargetWindow(target);
            window.Input.Focus();
        }

        /// <summary>
        /// Leaving a query goes back to the last non-query target. If that target's buffer has
        /// since been removed, Status is used instead.
        /// </summary>
        private void ActivateUnderlyingTarget()
        {
            string target = IsQueryTarget(_activeTarget)
                ? _lastNonQueryTarget
                : _activeTarget;

            if (!_buffers.ContainsKey(target))
                target = "Status";

            SwitchTarget(target);
        }

        private void Workspace_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void RenderActiveBuffer()
        {
            RenderTargetWindow(_activeTarget);
        }

        /// <summary>
        /// Active state goes into Tag as "Active" or "Inactive" using a case-insensitive name
        /// match. Unread targets are shown in red bold; every other button is reset to black normal
        /// weight.
        /// </summary>
        private void UpdateSwitchbarVisuals()
        {
            foreach (KeyValuePair<string, Button> kv in _switchButtons)
            {
                string target = kv.Key;
                Button button = kv.Value;

                bool active = _activeTarget.Equals(target, StringComparison.OrdinalIgnoreCase);

                bool unread = _unreadTargets.Contains(target);
                button.Tag = active ? "Active" : "Inactive";
                button.Foreground = unread ? Brushes.Red : Brushes.Black;
                button.FontWeight = unread ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        private void UpdateChildTitle()
        {
            // The keys are copied to an array first, and TryGetValue skips any key that is no
            // longer present when its turn comes.
            foreach (string target in _mdiWindows.Keys.ToArray())
            {
                if (!_mdiWindows.TryGetValue(target, out MdiTargetWindow window))
                    continue;

                window.Title.Text = TargetWindowTitle(target);

                // Only channel windows (names starting with '#') with a non-empty stored topic get
                // the topic added, for example "#dev - release notes".
                if (target.StartsWith('#') &&
                    _topics.TryGetValue(target, out string? topic) &&
                    topic.Length > 0)
                {
                    window.Title.Text += " - " + topic;
                }

                window.TitlePanel.Invalidate();
            }
        }

        private void Append(string target, string text, Brush color)
        {
            // Text for a channel that has no buffer and is not joined is dropped entirely, so late
            // traffic does not reopen a channel window.
            if (target.StartsWith('#') && !_buffers.ContainsKey(target) &&
                !_joinedChannels.Contains(target))
                return;

            EnsureTarget(target);

            ChatLine line = new ChatLine(DateTime.Now, text, color);
            _buffers[target].Add(line);
            bool trimmed = false;
            // The buffer is capped by dropping the 300 oldest lines whenever it goes past 3000. On
            // the 3001st line it shrinks to 2701, leaving room for 299 more appends before the
            // next trim.
            if (_buffers[target].Count > 3000) {
                _buffers[target].RemoveRange(0, 300);
                trimmed = true;
            }

            // Any line for a target other than the active one marks it unread, and the name
            // comparison ignores case.
            if (!_activeTarget.Equals(target, StringComparison.OrdinalIgnoreCase))
                _unreadTargets.Add(target);

            UpdateSwitchbarVisuals();

            if (_mdiWindows.TryGetValue(target, out MdiTargetWindow? window)) {
                // After a trim the lines at the top of the transcript are gone, so the box is
                // rebuilt from the buffer; otherwise only the new line is appended.
                if (trimmed)
                    RenderNativeLines(window.Chat, _buffers[target]);
                else
                    AppendNativeLine(window.Chat, line);
            }
        }

        private void RenderBuffer()
        {
            // While a query is active, this renders the last non-query target instead of the query
            // itself, and it does nothing if that target has no buffer.
            string renderTarget = IsQueryTarget(_activeTarget) ? _lastNonQueryTarget : _activeTarget;
            if (_buffers.ContainsKey(renderTarget))
                RenderTargetWindow(renderTarget);
        }

        private void AppendNativeLine(System.Windows.Forms.RichTextBox box, ChatLine line)
        {
            // Position and at-bottom state are captured before anything is appended, because
            // appending moves the caret and the scroll position.
            bool wasAtBottom = IsTranscriptAtBottom(box);
            NativePoint scrollPosition = GetTranscriptScrollPosition(box);
            // Do not redraw the child while the user has scrolled away.
            bool suppressRedraw = !wasAtBottom && box.IsHandleCreated;

            if (suppressRedraw)
                SendMessageW(box.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);

            box.SuspendLayout();

            try {
                // With timestamps on, each line starts with a 24-hour stamp such as "[14:05] "
                // drawn in the line's own color.
                string stamp = _settings.Timestamps ? "[" + line.Time.ToString("HH:mm") + "] " : "";

                if (stamp.Length > 0)
                    AppendNativeSegment(box, stamp, ToNativeColor(line.Color), null);

                AppendNativeIrcFormattedText(box, line.Text, line.Color);

                AppendNativeSegment(box, "\n", ToNativeColor(line.Color), null);

                // A reader who was at the bottom follows new text; a reader who had scrolled up is
                // put back at the saved scroll offset.
                if (wasAtBottom) {
                    box.SelectionStart = box.TextLength;
                    box.SelectionLength = 0;
                    box.ScrollToCaret();
                }
                else {
                    SetTranscriptScrollPosition(box, scrollPosition);
                }
            }
            finally {
                // ResumeLayout and re-enabling redraw are in finally so the box is never left
                // frozen if formatting throws.
                box.ResumeLayout();

                if (suppressRedraw) {
                    // A wParam of 1 turns drawing back on, and Invalidate repaints the text that
                    // was added while drawing was off.
                    SendMessageW(box.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                    box.Invalidate();
                }
            }
        }

        /// <summary>
        /// Clears the box and writes every buffered line with the same stamp, formatting and
        /// newline steps as AppendNativeLine. Redraw is always suspended here whenever a handle
        /// exists, because the whole content is replaced at once.
        /// </summary>
        private void RenderNativeLines(System.Windows.Forms.RichTextBox box, List<ChatLine> lines)
        {
            bool wasAtBottom = IsTranscriptAtBottom(box);
            NativePoint scrollPosition = GetTranscriptScrollPosition(box);
            bool suppressRedraw = box.IsHandleCreated;

            if (suppressRedraw)
                SendMessageW(box.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);

            box.SuspendLayout();

            try {
                box.Clear();

                foreach (ChatLine line in lines) {
                    string stamp = _settings.Timestamps ? "[" + line.Time.ToString("HH:mm") + "] " : "";

                    if (stamp.Length > 0)
                        AppendNativeSegment(box, stamp, ToNativeColor(line.Color), null);

                    AppendNativeIrcFormattedText(box, line.Text, line.Color);

                    AppendNativeSegment(box, "\n", ToNativeColor(line.Color), null);
                }

                if (wasAtBottom) {
                    box.SelectionStart = box.TextLength;
                    box.SelectionLength = 0;
                    box.ScrollToCaret();
                }
                else {
                    SetTranscriptScrollPosition(box, scrollPosition);
                }
            }
            finally {
                box.ResumeLayout();

                if (suppressRedraw) {
                    SendMessageW(box.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                    box.Invalidate();
                }
            }
        }

        /// <summary>
        /// Without a handle or text, the box is treated as at bottom so new text scrolls into view.
        /// Otherwise it takes the character under a point 4 pixels inside the bottom-right corner
        /// and counts the box as at bottom when that character is within the last 4 characters of
        /// the text.
        /// </summary>
        private static bool IsTranscriptAtBottom(System.Windows.Forms.RichTextBox box)
        {
            if (!box.IsHandleCreated || box.TextLength == 0)
                return true;

            System.Drawing.Point bottomClient = new System.Drawing.Point(
                Math.Max(0, box.ClientSize.Width - 4),
                Math.Max(0, box.ClientSize.Height - 4));

            return box.GetCharIndexFromPosition(bottomClient) >= Math.Max(0, box.TextLength - 4);
        }

        /// <summary>
        /// Reads the pixel scroll offset through EM_GETSCROLLPOS. Without a handle it returns a
        /// zeroed point.
        /// </summary>
        private static NativePoint GetTranscriptScrollPosition(System.Windows.Forms.RichTextBox box)
        {
            NativePoint point = new NativePoint();

            if (box.IsHandleCreated)
                SendMessageW(box.Handle, EM_GETSCROLLPOS, IntPtr.Zero, ref point);

            return point;
        }

        private static void SetTranscriptScrollPosition(System.Windows.Forms.RichTextBox box, NativePoint point)
        {
            if (box.IsHandleCreated)
                SendMessageW(box.Handle, EM_SETSCROLLPOS, IntPtr.Zero, ref point);
        }

        /// <summary>
        /// Each segment is written by placing a collapsed selection at the end and setting its
        /// format, so the text appended next takes that format. A null background becomes white.
        /// </summary>
        private void AppendNativeSegment(
            System.Windows.Forms.RichTextBox box,
            string text,
            System.Drawing.Color fg,
            System.Drawing.Color? bg,
            bool bold = false,
            bool italic = false,
            bool underline = false)
        {
            // Empty text is skipped, so no format change is applied without text to carry it.
            if (text.Length == 0)
                return;

            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            SetNativeRichEditFormat(box, fg, bg ?? System.Drawing.Color.White, bold, italic, underline, true);
            box.AppendText(text);
        }

        /// <summary>
        /// Walks the text once, collecting plain characters in buf and flushing them as one
        /// formatted segment whenever a control code changes the state. Each code character itself
        /// is consumed and never shown.
        /// </summary>
        private void AppendNativeIrcFormattedText(System.Windows.Forms.RichTextBox box, string text, Brush defaultColor)
        {
            System.Drawing.Color defaultNative = ToNativeColor(defaultColor);
            System.Drawing.Color fg = defaultNative;
            System.Drawing.Color? bg = null;
            bool bold = false;
            bool italic = false;
            bool underline = false;
            bool reverse = false;
            System.Text.StringBuilder buf = new System.Text.StringBuilder();

            // Reverse swaps the colors: the foreground becomes the current background (white if
            // none) and the background becomes the current foreground.
            void Flush()
            {
                if (buf.Length == 0)
                    return;

                AppendNativeSegment(
                    box,
                    buf.ToString(),
                    reverse ? (bg ?? System.Drawing.Color.White) : fg,
                    reverse ? fg : bg,
                    bold,
                    italic,
                    underline);

                buf.Clear();
            }

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                switch (c)
                {
                    // Bold, italic, underline and reverse each toggle on every occurrence; Flush
                    // runs first so text seen so far keeps the old style.
                    case '\x02':
                        Flush();
                        bold = !bold;
                        break;
                    case '\x1D':
                        Flush();
                        italic = !italic;
                        break;
                    case '\x1F':
                        Flush();
                        underline = !underline;
                        break;
                    case '\x16':
                        Flush();
                        reverse = !reverse;
                        break;
                    // The reset code returns color, background and every toggle to the defaults of
                    // this line.
                    case '\x0F':
                        Flush();
                        fg = defaultNative;
                        bg = null;
                        bold = false;
                        italic = false;
                        underline = false;
                        reverse = false;
                        break;
                    // Color code: up to two foreground digits, then optionally a comma and up to
                    // two background digits. "\x0304,12hi" sets fg 4 and bg 12, and i moves to j-1
                    // so the loop continues at 'h'.
                    case '\x03':
                        {
                            Flush();

                            int j = i + 1;
                            int fgCode = -1;
                            int bgCode = -1;
                            int fgDigits = 0;

                            while (j < text.Length && fgDigits < 2 && char.IsDigit(text[j]))
                            {
                                fgCode = (fgCode < 0 ? 0 : fgCode) * 10 + (text[j] - '0');
                                j++;
                                fgDigits++;
                            }

                            // A comma with no digits after it is not consumed: "\x034,x" sets fg 4
                            // and leaves ",x" as text.
                            if (j < text.Length && text[j] == ',')
                            {
                                int k = j + 1;
                                int bgDigits = 0;

                                while (k < text.Length && bgDigits < 2 && char.IsDigit(text[k]))
                                {
                                    bgCode = (bgCode < 0 ? 0 : bgCode) * 10 + (text[k] - '0');
                                    k++;
                                    bgDigits++;
                                }

                                if (bgDigits > 0)
                                    j = k;
                            }

                            // A bare "\x03" restores the default colors. Because j already moved
                            // past any background digits, "\x03,5" also restores the defaults and
                            // swallows the ",5".
                            if (fgDigits == 0)
                            {
                                fg = defaultNative;
                                bg = null;
                            }
                            else
                            {
                                // Codes 16 to 99 fall back to the default foreground. An
                                // out-of-range or missing background leaves the previous
                                // background unchanged.
                                fg = fgCode >= 0 && fgCode < 16
                                    ? NativeMircColor(fgCode)
                                    : defaultNative;

                                if (bgCode >= 0 && bgCode < 16)
                                    bg = NativeMircColor(bgCode);
                            }

                            i = j - 1;
                            break;
                        }
                    default:
                        buf.Append(c);
                        break;
                }
            }

            // The final flush writes whatever text follows the last control code.
            Flush();
        }

        /// <summary>
        /// Mirrors AppendNativeIrcFormattedText but adds WPF Runs to a Paragraph, taking colors
        /// from MircColors and checking codes against that array's length instead of 16.
        /// </summary>
        private void AddIrcFormattedText(Paragraph p, string text, Brush defaultColor)
        {
            Brush fg = defaultColor;
            Brush? bg = null;
            bool bold = false;
            bool italic = false;
            bool underline = false;
            bool reverse = false;

            System.Text.StringBuilder buf = new System.Text.StringBuilder();

            void Flush()
            {
                if (buf.Length == 0)
                    return;

                Run run = new Run(buf.ToString())
                {
                    Foreground = reverse ? (bg ?? Brushes.White) : fg,
                    Background = reverse ? fg : bg,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
                    TextDecorations = underline ? TextDecorations.Underline : null
                };

                p.Inlines.Add(run);
                buf.Clear();
            }

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                switch (c)
                {
                    case '\x02':
                        Flush();
                        bold = !bold;
                        break;

                    case '\x1D':
                        Flush();
                        italic = !italic;
                        break;

                    case '\x1F':
                        Flush();
                        underline = !underline;
                        break;

                    case '\x16':
                        Flush();
                        reverse = !reverse;
                        break;

                    case '\x0F':
                        Flush();
                        fg = defaultColor;
                        bg = null;
                        bold = false;
                        italic = false;
                        underline = false;
                        reverse = false;
                        break;

                    case '\x03':
                        {
                            Flush();

                            int j = i + 1;
                            int fgCode = -1;
                            int bgCode = -1;
                            int fgDigits = 0;

                            while (j < text.Length && fgDigits < 2 && char.IsDigit(text[j]))
                            {
                                // Digits build up as in decimal: for "07" fgCode becomes 0, then
                                // 0*10+7 = 7; for "12" it becomes 1, then 12.
                                fgCode = fgCode < 0 ? 0 : fgCode * 10;
                                fgCode += text[j] - '0';
                                j++;
                                fgDigits++;
                            }

                            if (j < text.Length && text[j] == ',')
                            {
                                int k = j + 1;
                                int bgDigits = 0;

                                while (k < text.Length && bgDigits < 2 && char.IsDigit(text[k]))
                                {
                                    bgCode = bgCode < 0 ? 0 : bgCode * 10;
                                    bgCode += text[k] - '0';
                                    k++;
                                    bgDigits++;
                                }

                                if (bgDigits > 0)
                                    j = k;
                            }

                            if (fgDigits == 0)
                            {
                                fg = defaultColor;
                                bg = null;
                            }
                            else
                            {
                                fg = fgCode >= 0 && fgCode < MircColors.Length
                                    ? MircColors[fgCode]
                                    : defaultColor;

                                if (bgCode >= 0 && bgCode < MircColors.Length)
                                    bg = MircColors[bgCode];
                            }

                            i = j - 1;
                            break;
                        }

                    default:
                        buf.Append(c);
                        break;
                }
            }

            Flush();
        }

        private void RefreshNickList()
        {
            // Only windows whose key starts with '#' have nick lists to refresh, and the keys are
            // copied before the loop.
            foreach (string target in _mdiWindows.Keys.Where(t => t.StartsWith('#')).ToArray())
                RefreshTargetNickList(target);
        }

        /// <summary>
        /// List entries carry mode prefixes, so the selection is reduced to its bare nick; a
        /// missing list or a non-string item yields null.
        /// </summary>
        private string? SelectedNick()
        {
            if (NickList?.SelectedItem is not string selected)
                return null;

            return BareNick(selected);
        }

        private string? SelectedNick(System.Windows.Forms.ListBox list)
        {
            if (list.SelectedItem is not string selected)
                return null;

            return BareNick(selected);
        }

        private void NickList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            string? nick = SelectedNick();

            // Double-clicking your own nick does nothing; any other nick opens or switches to its
            // query.
            if (nick != null && !nick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase))
                SwitchTarget(nick);
        }

        private void NickList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowNickContextMenu();
        }

        private void ShowNickContextMenu()
        {
            if (NickList == null)
                return;

            // With a query active, moderation rights are checked against the last non-query
            // target.
            string channelTarget = _activeTarget.StartsWith('#') ? _activeTarget : _lastNonQueryTarget;
            ShowNickContextMenu(channelTarget, NickList);
        }

        private void ShowNickContextMenu(string channelTarget, System.Windows.Forms.ListBox list)
        {
            string? nick = SelectedNick(list);

            if (nick == null)
                return;

            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();

            menu.Items.Add("Query", null, (_, _) => SwitchTarget(nick));
            menu.Items.Add("Whois", null, (_, _) => SendIfConnected("WHOIS " + nick));

            // Moderation entries appear only in channels and only when '@' is among the known
            // prefix symbols and the user's rank index is at or before it. With symbols "~&@%+",
            // ranks 0 to 2 (~, & and @) qualify and % does not.
            if (channelTarget.StartsWith('#')) {
                // Require operator-or-higher in the target channel to expose moderation commands.
                int currentRank = CurrentUserRank(channelTarget);
                int opRankLimit = _nickPrefixSymbols.IndexOf('@');
                if (opRankLimit != -1 && currentRank <= opRankLimit) {
                    menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                    menu.Items.Add("Op", null, (_, _) => SendIfConnected("MODE " + channelTarget + " +o " + nick));
                    menu.Items.Add("Deop", null, (_, _) => SendIfConnected("MODE " + channelTarget + " -o " + nick));
                    menu.Items.Add("Voice", null, (_, _) => SendIfConnected("MODE " + channelTarget + " +v " + nick));
                    menu.Items.Add("Devoice", null, (_, _) => SendIfConnected("MODE " + channelTarget + " -v " + nick));
                    menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                    menu.Items.Add("Kick", null, (_, _) => SendIfConnected($"KICK {channelTarget} {nick} :Requested"));
                    menu.Items.Add("Ban", null, (_, _) => SendIfConnected($"MODE {channelTarget} +b {nick}!*@*"));
                    // Ban is sent before the kick, using the mask nick!*@*.
                    menu.Items.Add("Kick + Ban", null, (_, _) => { SendIfConnected($"MODE {channelTarget} +b {nick}!*@*"); SendIfConnected($"KICK {channelTarget} {nick} :Requested"); });
                }
            }

            // Disposed once the click that closed it has run, so each right-click's menu is released.
            menu.Closed += (_, _) => menu.BeginInvoke(menu.Dispose);
            menu.Show(list, list.PointToClient(System.Windows.Forms.Cursor.Position));
        }

        /// <summary>
        /// A lower number means a higher rank. 9 is returned when the channel has no user set or
        /// the current nick is not in it.
        /// </summary>
        private int CurrentUserRank(string channelTarget)
        {
            if (!_channelUsers.TryGetValue(channelTarget, out SortedSet<string>? users))
                return 9;

            string? me = users.FirstOrDefault(x =>
                BareNick(x).Equals(_currentNick, StringComparison.OrdinalIgnoreCase));

            return me == null ? 9 : UserRank(me);
        }

        private void StatusButton_Click(object sender, RoutedEventArgs e)
        {
            HandleSwitchButtonClick("Status");
        }

        /// <summary>
        /// Maps a message target to its channel, allowing leading prefix symbols: "@#dev" gives
        /// "#dev", while "+bob" or a target made only of symbols gives null.
        /// </summary>
        private string? ChannelTargetFromMessageTarget(string target)
        {
            if (target.StartsWith('#'))
                return target;

            int i = 0;

            while (i < target.Length && _nickPrefixSymbols.Contains(target[i]))
                i++;

            if (i > 0 && i < target.Length && target[i] == '#')
                return target.Substring(i);

            return null;
        }

        /// <summary>
        /// Splits a raw IRC line into its parts. ":n!u@h PRIVMSG #c :hi there" gives prefix
        /// "n!u@h", command "PRIVMSG" and args ["#c", "hi there"]. A prefix with no following space
        /// leaves all three empty.
        /// </summary>
        private static void ParseLine(
            string line,
            out string prefix,
            out string command,
            out List<string> args)
        {
            prefix = "";
            command = "";
            args = new List<string>();

            int index = 0;

            if (line.StartsWith(':')) {
                int prefixEnd = line.IndexOf(' ');
                if (prefixEnd < 0)
                    return;

                prefix = line.Substring(1, prefixEnd - 1);
                index = prefixEnd + 1;
            }

            int commandEnd = line.IndexOf(' ', index);

            if (commandEnd < 0) {
                command = line.Substring(index);
                return;
            }

            command = line.Substring(index, commandEnd - index);
            index = commandEnd + 1;

            while (index < line.Length) {
                // Runs of spaces between middle parameters are skipped, so they never produce
                // empty arguments.
                while (index < line.Length && line[index] == ' ')
                    index++;

                if (index >= line.Length)
                    break;

                // A parameter starting with ':' is the trailing argument: the rest of the line,
                // spaces included, becomes one final argument.
                if (line[index] == ':') {
                    args.Add(line.Substring(index + 1));
                    break;
                }

                int next = line.IndexOf(' ', index);
                if (next < 0) {
                    args.Add(line.Substring(index));
                    break;
                }

                args.Add(line.Substring(index, next - index));
                index = next + 1;
            }
        }

        /// <summary>
        /// "nick!user@host" gives "nick"; a prefix without '!' (such as a server name) is returned
        /// whole.
        /// </summary>
        private static string NickFromPrefix(string prefix)
        {
            int bang = prefix.IndexOf('!');
            return bang >= 0 ? prefix.Substring(0, bang) : prefix;
        }

        private void EnsureUserSet(string channel)
        {
            // Each channel's set ignores case, but the stored strings include their prefixes, so
            // "@bob" and "+bob" would still be separate entries.
            if (!_channelUsers.ContainsKey(channel))
                _channelUsers[channel] = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private void UpsertUser(string channel, string nickWithPrefix)
        {
            EnsureUserSet(channel);

            SortedSet<string> users = _channelUsers[channel];
            string bare = BareNick(nickWithPrefix);
            string prefixes = NormalizePrefixes(PrefixOf(nickWithPrefix));

            List<string> old = users
                .Where(x => BareNick(x).Equals(bare, StringComparison.OrdinalIgnoreCase))
                .ToList();

            string merged = prefixes;

            foreach (string item in old)
            {
                merged = MergePrefixes(merged, PrefixOf(item));
                users.Remove(item);
            }

            users.Add(merged + bare);
        }

        private string MergePrefixes(string a, string b)
        {
            return NormalizePrefixes(a + b);
        }

        /// <summary>
        /// Rebuilds the prefix string in the order of _nickPrefixSymbols, removing duplicates and
        /// any character not in that list: "+@+x" becomes "@+".
        /// </summary>
        private string NormalizePrefixes(string p)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (char c in _nickPrefixSymbols)
            {
                if (p.Contains(c) && !sb.ToString().Contains(c))
                    sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Strips leading prefix symbols and anything from '!' onward: "@+bob!u@h" gives "bob".
        /// </summary>
        private string BareNick(string n)
        {
            int i = 0;

            while (i < n.Length && _nickPrefixSymbols.Contains(n[i]))
                i++;

            string nick = n.Substring(i);
            int bang = nick.IndexOf('!');

            return bang >= 0 ? nick.Substring(0, bang) : nick;
        }

        private string PrefixOf(string n)
        {
            int i = 0;

            while (i < n.Length && _nickPrefixSymbols.Contains(n[i]))
                i++;

            return n.Substring(0, i);
        }

        /// <summary>
        /// Takes the index of the first character in _nickPrefixSymbols. An entry with no prefix
        /// ranks just below every symbol, at the list length, and an empty string ranks one lower
        /// than that.
        /// </summary>
        private int UserRank(string n)
        {
            if (n.Length == 0)
                return _nickPrefixSymbols.Length + 1;

            int i = _nickPrefixSymbols.IndexOf(n[0]);
            return i < 0 ? _nickPrefixSymbols.Length : i;
        }

        /// <summary>
        /// Removes whitespace, ':', CR and LF anywhere in the value, for example "my nick" becomes
        /// "mynick". If nothing is left, the fallback is used.
        /// </summary>
        private static string SafeToken(string value, string fallback)
        {
            string clean = new string(value
                .Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '\r' && c != '\n')
                .ToArray());

            return clean.Length > 0 ? clean : fallback;
        }

        /// <summary>
        /// Drops every target except Status, meaning its buttons, buffers and child windows, and
        /// disposes each removed frame. It then clears all per-session channel state and makes
        /// Status active again with a buffer and a visible window.
        /// </summary>
        private void ResetSessionTargets()
        {
            // Keys are copied to arrays because the dictionaries are modified inside these loops.
            foreach (string target in _switchButtons.Keys.Where(x => !x.Equals("Status", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                if (_switchButtons.TryGetValue(target, out Button? button))
                    SwitchBar.Children.Remove(button);

                _switchButtons.Remove(target);
                _buffers.Remove(target);
            }

            foreach (string target in _mdiWindows.Keys.Where(x => !x.Equals("Status", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                MdiTargetWindow window = _mdiWindows[target];
                NativeWorkspace.Controls.Remove(window.Frame);
                window.Frame.Dispose();
                _mdiWindows.Remove(target);
            }

            _channelUsers.Clear();
            _joinedChannels.Clear();
            _closingChannelTargets.Clear();
            _keepOpenAfterPart.Clear();
            _minimizeOnJoinChannels.Clear();
            _pendingRejoinChannels.Clear();
            _topics.Clear();
            _unreadTargets.Clear();

            _activeTarget = "Status";
            _lastNonQueryTarget = "Status";
            _visiblePrivateTarget = null;

            // The Status buffer survives the reset and is only created if it is missing.
            if (!_buffers.ContainsKey("Status"))
                _buffers["Status"] = new List<ChatLine>();

            MdiTargetWindow status = EnsureMdiTargetWindow("Status");

            status.Frame.Visible = true;
            status.Frame.BringToFront();
            SyncLegacyAliases("Status");
            WindowTitle.Text = TargetWindowTitle("Status");
            UpdateChildTitle();
            RenderTargetWindow("Status");
            UpdateSwitchbarVisuals();
        }
    }
}
