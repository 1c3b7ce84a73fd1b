/*
 * Builds and runs the floating child windows, one per chat target, inside the NativeWorkspace
 * panel, holding the Status window, channels (targets starting with "#") and private queries.
 * EnsureMdiTargetWindow creates a window the first time a target needs one, records it in
 * _mdiWindows and wires its events. Clicks, keys and caption buttons all pass back through
 * ActivateTargetFromChild, which makes that target the active one and copies its controls into the
 * older single-window fields. Dragging and resizing share one MdiTargetWindow's Dragging flag,
 * DragStart and related fields, and FinishMdiPointerMove ends either gesture. The render methods
 * fill a window's transcript and nick list from _buffers, _topics and _channelUsers.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WinFormsPadding = System.Windows.Forms.Padding;

namespace dIRC;

public partial class MainWindow
{
    /// <summary>
    /// Returns the stored window when the target already has one, so calling this again never
    /// builds a second frame for the same target.
    /// </summary>
    private MdiTargetWindow EnsureMdiTargetWindow(string target)
    {
        if (_mdiWindows.TryGetValue(target, out var existing))
        {
            return existing;
        }

        var isChannel = target.StartsWith("#", StringComparison.OrdinalIgnoreCase);
        var isQuery = IsQueryTarget(target);
        var count = _mdiWindows.Count;
        // Channels get the largest default frame, queries the smallest, and everything else, such
        // as Status, a middle size.
        var size = isChannel ? new Size(760, 460) : isQuery ? new Size(520, 330) : new Size(650, 400);
        // Cascades new frames by the number of windows already open and wraps every six. For
        // example, count 7 gives (24 + 168 % 144, 20 + 140 % 120) = (48, 40), the same spot as
        // count 1.
        var location = new Point(24 + ((count * 24) % 144), 20 + ((count * 20) % 120));
        var frame = CreateMdiFrame(size, location);
        // Only Status starts visible. Other frames stay hidden until ActivateTargetFromChild or
        // ToggleTargetMax shows them.
        frame.Visible = target.Equals("Status", StringComparison.OrdinalIgnoreCase);
        NativeWorkspace.Controls.Add(frame);

        var layout = CreateMdiLayout();
        frame.Controls.Add(layout);

        var headerFont = new Font("Tahoma", 8.25f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point);

        var titlePanel = CreateMdiTitlePanel();
        layout.Controls.Add(titlePanel, 0, 0);

        var titleLayout = CreateMdiTitleLayout();
        titlePanel.Controls.Add(titleLayout);

        var titleIcon = CreateMdiTitleIcon();
        titleLayout.Controls.Add(titleIcon, 0, 0);

        var title = CreateMdiTitleLabel(TargetWindowTitle(target), headerFont);
        titleLayout.Controls.Add(title, 1, 0);
        // The caption is painted directly on the panel, with the icon at x = 3 and the text at x =
        // 20, just past a 16 px icon. The icon side is the panel height minus 8, clamped to 12–16,
        // so a 22 px panel gives 14.
        titlePanel.Paint += (_, e) =>
        {
            using var titleFont = new Font("Tahoma", 8.25f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point);
            using var titleBrush = new SolidBrush(Color.White);
            var textSize = e.Graphics.MeasureString(title.Text, titleFont);
            var textY = Math.Max(0, (titlePanel.ClientSize.Height - textSize.Height) / 2);
            if (titleIcon.Image is not null)
            {
                var iconSize = Math.Min(16, Math.Max(12, titlePanel.ClientSize.Height - 8));
                var iconY = Math.Max(0, (titlePanel.ClientSize.Height - iconSize) / 2);
                e.Graphics.DrawImage(titleIcon.Image, new Rectangle(3, iconY, iconSize, iconSize));
            }
            e.Graphics.DrawString(title.Text, titleFont, titleBrush, 20f, textY);
        };

        var chat = CreateNativeTranscript();

        // The nick list exists only for channels and stays null otherwise. Code that uses it
        // later, such as RefreshTargetNickList and the Shift+Tab handling, checks for null first.
        ListBox? nickList = null;
        if (isChannel)
        {
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ColumnCount = 2,
                RowCount = 1,
                Margin = WinFormsPadding.Empty,
                Padding = WinFormsPadding.Empty
            };
            // The chat column takes all the remaining width and the nick list keeps a fixed 160
            // px.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            body.Controls.Add(chat, 0, 0);
            // The 1 px left padding lets the gray panel colour show as a divider line between the
            // chat and the nick list.
            var nickPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = C(172, 168, 153),
                Padding = new Padding(1, 0, 0, 0),
                Margin = WinFormsPadding.Empty
            };
            nickList = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Color.Black,
                IntegralHeight = false
            };
            nickPanel.Controls.Add(nickList);
            body.Controls.Add(nickPanel, 1, 0);
            layout.Controls.Add(body, 0, 1);
        }
        else
        {
            layout.Controls.Add(chat, 0, 1);
        }

        // The 1 px top padding shows the blue panel colour as a separator line above the input
        // box.
        var composerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = C(127, 157, 185),
            Padding = new Padding(0, 1, 0, 0),
            Margin = WinFormsPadding.Empty
        };
        var input = CreateNativeInput();
        composerPanel.Controls.Add(input);
        layout.Controls.Add(composerPanel, 0, 2);

        var borderTop = CreateMdiBorderEdge();
        var borderRight = CreateMdiBorderEdge();
        var borderBottom = CreateMdiBorderEdge();
        var borderLeft = CreateMdiBorderEdge();
        frame.Controls.Add(borderTop);
        frame.Controls.Add(borderRight);
        frame.Controls.Add(borderBottom);
        frame.Controls.Add(borderLeft);
        // The edges are placed once here and placed again in the SizeChanged handler below
        // whenever the frame changes size.
        PositionMdiBorderEdges(frame, borderTop, borderRight, borderBottom, borderLeft);

        var grip = CreateResizeGrip();
        frame.Controls.Add(grip);
        // Brought to the front so the grip stays above the layout table and receives the mouse.
        grip.BringToFront();
        PositionResizeGrip(frame, grip);

        // RestoreBounds starts as the creation bounds. ToggleTargetMax and TargetResizeMouseDown
        // later overwrite it.
        var state = new MdiTargetWindow
        {
            Target = target,
            Frame = frame,
            TitlePanel = titlePanel,
            Title = title,
            Chat = chat,
            Input = input,
            NickList = nickList,
            ResizeGrip = grip,
            BorderTop = borderTop,
            BorderRight = borderRight,
            BorderBottom = borderBottom,
            BorderLeft = borderLeft,
            Maximized = false,
            RestoreBounds = new Rectangle(location, size)
        };
        // Registered before the window is rendered, because RenderTargetWindow and the caption
        // callbacks look the window up by target and return early if it is missing.
        _mdiWindows[target] = state;

        // The callbacks capture the target string, not the state object, so each one looks the
        // window up again when it runs.
        var titleButtons = CreateTitleButtonStrip(
            titlePanel,
            () => MinimizeTargetWindow(target),
            () => ToggleTargetMax(target),
            () => CloseTargetWindow(target));
        state.CaptionButtons = titleButtons;

        titleLayout.Controls.Add(titleButtons, 2, 0);

        // Each resize repositions the edges and grip and raises them above the layout again, then
        // reapplies the rounded region for the new size.
        frame.SizeChanged += (_, _) =>
        {
            PositionMdiBorderEdges(frame, borderTop, borderRight, borderBottom, borderLeft);
            BringMdiBorderEdgesToFront(borderTop, borderRight, borderBottom, borderLeft);
            PositionResizeGrip(frame, grip);
            grip.BringToFront();
            ApplyRoundedRegion(frame, 3);
        };
        ApplyRoundedRegion(frame, 3);

        ApplyClassicHfont(chat);
        ApplyClassicHfont(input);
        ApplyNativeInputMargins(input);
        SetNativeRichEditFormat(chat, Color.Black, Color.White, false, false, false, false);

        chat.KeyDown += NativeCommonKeyDown;
        // Clicking the transcript or the input activates the target without moving the focus,
        // because focusInput is false.
        chat.MouseDown += (_, _) => ActivateTargetFromChild(target, false);
        input.MouseDown += (_, _) => ActivateTargetFromChild(target, false);
        // A plain Tab is a dialog key for a single-line box; marked as an input key, it reaches
        // KeyDown instead of moving the focus.
        input.PreviewKeyDown += (_, e) => { if (e.KeyData == Keys.Tab) e.IsInputKey = true; };
        input.KeyDown += (_, e) => NativeTargetInputBox_KeyDown(state, e);
        if (nickList is not null)
        {
            ApplyClassicHfont(nickList);
            nickList.MouseDown += (_, _) => ActivateTargetFromChild(target, false);
            // Double-clicking a nick other than your own switches to that nick as a target.
            nickList.MouseDoubleClick += (_, _) =>
            {
                var selected = SelectedNick(nickList);
                if (selected is not null && !selected.Equals(_currentNick, StringComparison.OrdinalIgnoreCase))
                {
                    SwitchTarget(selected);
                }
            };
            nickList.MouseUp += (_, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    ShowNickContextMenu(target, nickList);
                }
            };
            // In the nick list, navigation keys are handled first, then Shift+Tab sends the focus
            // back to the input box.
            nickList.KeyDown += (_, e) =>
            {
                if (HandleNativeNavigationKey(e))
                {
                    e.SuppressKeyPress = true;
                }
                else if (e.Shift && e.KeyCode == Keys.Tab)
                {
                    input.Focus();
                    e.SuppressKeyPress = true;
                }
            };
        }
        // The panel, the label and the icon all share the same drag handlers, so the window can be
        // dragged from anywhere on the title bar.
        titlePanel.MouseDown += (_, e) => TargetTitleMouseDown(state, titlePanel, e);
        titlePanel.MouseMove += (_, e) => TargetTitleMouseMove(state, e);
        titlePanel.MouseUp += (_, _) => FinishMdiPointerMove(state);
        title.MouseDown += (_, e) => TargetTitleMouseDown(state, title, e);
        title.MouseMove += (_, e) => TargetTitleMouseMove(state, e);
        title.MouseUp += (_, _) => FinishMdiPointerMove(state);
        titleIcon.MouseDown += (_, e) => TargetTitleMouseDown(state, titleIcon, e);
        titleIcon.MouseMove += (_, e) => TargetTitleMouseMove(state, e);
        titleIcon.MouseUp += (_, _) => FinishMdiPointerMove(state);
        title.DoubleClick += (_, _) => { ActivateTargetFromChild(target, false); ToggleTargetMax(target); };
        // Double-clicking the icon closes the window, while double-clicking the label or the panel
        // toggles maximize.
        titleIcon.DoubleClick += (_, _) => { ActivateTargetFromChild(target, false); CloseTargetWindow(target); };
        titlePanel.DoubleClick += (_, _) => { ActivateTargetFromChild(target, false); ToggleTargetMax(target); };
        grip.MouseDown += (_, e) => TargetResizeMouseDown(state, e);
        grip.MouseMove += (_, e) => TargetResizeMouseMove(state, e);
        grip.MouseUp += (_, _) => FinishMdiPointerMove(state);

        RenderTargetWindow(target);
        RefreshMdiCaptionStates();
        return state;
    }

    /// <summary>
    /// The Status caption carries the current nickname; every other caption is the target followed
    /// by " - dIRC".
    /// </summary>
    private string TargetWindowTitle(string target)
    {
        return target.Equals("Status", StringComparison.OrdinalIgnoreCase)
            ? $"Status - Nickname: {_currentNick}"
            : $"{target} - dIRC";
    }

    /// <summary>
    /// Updates both the Status frame caption and the main window title when Status is active. The
    /// invalidate is needed because the panel's Paint handler draws from Title.Text.
    /// </summary>
    private void RefreshNicknameCaptions()
    {
        if (_mdiWindows.TryGetValue("Status", out var status))
        {
            status.Title.Text = TargetWindowTitle("Status");
            status.TitlePanel.Invalidate();
        }

        if (_activeTarget.Equals("Status", StringComparison.OrdinalIgnoreCase))
        {
            WindowTitle.Text = TargetWindowTitle("Status");
        }
    }

    /// <summary>
    /// Points the older single-window fields at this target's controls: queries fill the Private*
    /// fields and record _visiblePrivateTarget, and every other target fills the channel fields.
    /// </summary>
    private void SyncLegacyAliases(string target)
    {
        if (!_mdiWindows.TryGetValue(target, out var state))
        {
            return;
        }

        if (IsQueryTarget(target))
        {
            PrivateWindow = state.Frame;
            PrivateTitle = state.Title;
            PrivateChatBox = state.Chat;
            PrivateInputBox = state.Input;
            PrivateResizeGrip = state.ResizeGrip;
            _visiblePrivateTarget = target;
        }
        else
        {
            ChannelWindow = state.Frame;
            ChildTitle = state.Title;
            ChatBox = state.Chat;
            InputBox = state.Input;
            ChannelResizeGrip = state.ResizeGrip;
            NickList = state.NickList!;
        }
    }

    /// <summary>
    /// Handles keys in a fixed order: plain Up/Down for history, the edit-box keys, plain Tab for
    /// completion, the navigation keys, Shift+Tab to the nick list, and finally Enter to send.
    /// Every key first activates this window.
    /// </summary>
    private void NativeTargetInputBox_KeyDown(MdiTargetWindow state, KeyEventArgs e)
    {
        ActivateTargetFromChild(state.Target, false);
        if (!e.Control && !e.Alt && !e.Shift && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
        {
            // Up passes -1 and Down passes +1 to the per-target history.
            NavigateInputHistory(state.Target, state.Input, e.KeyCode == Keys.Up ? -1 : 1);
            e.SuppressKeyPress = true;
            return;
        }

        if (HandleClassicEditboxKey(state.Input, e))
        {
            e.SuppressKeyPress = true;
            return;
        }
        // Only plain Tab completes, and it is consumed even when nothing completes, so no tab
        // character is typed. Shift+Tab falls through to the nick list focus below, after the
        // navigation keys have had their chance.
        if (!e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.Tab)
        {
            HandleClassicTab(state.Target, state.Input);
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (HandleNativeNavigationKey(e))
        {
            e.SuppressKeyPress = true;
            return;
        }
        // Shift+Tab moves to the nick list only in channels. In other windows the key falls
        // through and reaches the Enter check, which ignores it.
        if (e.Shift && e.KeyCode == Keys.Tab && state.NickList is not null)
        {
            state.NickList.Focus();
            e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }

        // The input is trimmed and cleared before the empty check, so pressing Enter on blank text
        // only clears the box.
        e.SuppressKeyPress = true;
        // Ctrl+Enter forces plain text, so "/me hi" sent with Ctrl goes to SendChat instead of
        // HandleCommand.
        var sendAsText = e.Control;
        var text = state.Input.Text.Trim();
        state.Input.Clear();
        if (text.Length == 0) return;
        RememberInput(state.Target, text);

        if (!sendAsText && text.StartsWith('/'))
        {
            HandleCommand(text);
        }
        else
        {
            SendChat(state.Target, text);
        }
    }

    /// <summary>
    /// Targets without a buffer are ignored entirely. Otherwise the target becomes active, loses
    /// its unread mark and, unless it is a query, is remembered as the last non-query target.
    /// </summary>
    private void ActivateTargetFromChild(string target, bool focusInput)
    {
        if (!_buffers.ContainsKey(target))
        {
            return;
        }

        _activeTarget = target;
        _unreadTargets.Remove(target);
        if (!IsQueryTarget(target))
        {
            _lastNonQueryTarget = target;
        }

        SyncLegacyAliases(target);
        WindowTitle.Text = TargetWindowTitle(target);
        UpdateChildTitle();
        UpdateSwitchbarVisuals();

        // Activation also restores a minimized frame, because it sets Visible to true and brings
        // the frame forward.
        if (_mdiWindows.TryGetValue(target, out var state))
        {
            state.Frame.Visible = true;
            state.Frame.BringToFront();
            RefreshMdiCaptionStates();
            if (focusInput)
            {
                state.Input.Focus();
            }
        }
    }

    /// <summary>
    /// Minimizing only hides the frame. Clearing Dragging stops a drag that was in progress from
    /// continuing when the frame is shown again.
    /// </summary>
    private void MinimizeTargetWindow(string target)
    {
        if (!_mdiWindows.TryGetValue(target, out var state))
        {
            return;
        }

        state.Frame.Visible = false;
        state.Dragging = false;
        RefreshMdiCaptionStates();
    }

    private void ToggleTargetMax(string target)
    {
        if (!_mdiWindows.TryGetValue(target, out var state))
        {
            return;
        }

        ActivateTargetFromChild(target, false);
        // Channels need at least 360×220 and other windows 320×180, the same limits the resize
        // grip enforces.
        var minWidth = target.StartsWith("#", StringComparison.OrdinalIgnoreCase) ? 360 : 320;
        var minHeight = target.StartsWith("#", StringComparison.OrdinalIgnoreCase) ? 220 : 180;
        if (state.Maximized)
        {
            // Restoring returns to the saved bounds, then clamps them, since the workspace may
            // have shrunk while the window was maximized.
            state.Frame.Bounds = state.RestoreBounds;
            state.Maximized = false;
            ClampWindowToWorkspace(state.Frame, minWidth, minHeight);
        }
        else
        {
            // Maximizing saves the current bounds, then fills the workspace from the origin,
            // without going below the minimum size.
            state.RestoreBounds = state.Frame.Bounds;
            state.Frame.Bounds = new Rectangle(
                0,
                0,
                Math.Max(minWidth, NativeWorkspace.ClientSize.Width),
                Math.Max(minHeight, NativeWorkspace.ClientSize.Height));
            state.Maximized = true;
        }
        state.Frame.Visible = true;
        state.Frame.BringToFront();
        RefreshMdiCaptionStates();
    }

    /// <summary>
    /// Closing Status never removes it: a live connection is ended with a QUIT and the window is
    /// only hidden. Other targets go through CloseTarget with a part.
    /// </summary>
    private void CloseTargetWindow(string target)
    {
        if (target.Equals("Status", StringComparison.OrdinalIgnoreCase))
        {
            if (_connected)
            {
                _manualDisconnect = true;
                SendRaw("QUIT :Leaving dIRC");
                DisconnectInternal();
                Append("Status", "*** Disconnected", System.Windows.Media.Brushes.DarkRed);
            }

            MinimizeTargetWindow(target);
        }
        else
        {
            CloseTarget(target, sendPart: true);
        }
    }

    private void TargetTitleMouseDown(
        MdiTargetWindow state,
        System.Windows.Forms.Control source,
        System.Windows.Forms.MouseEventArgs e)
    {
        ActivateTargetFromChild(state.Target, false);
        if (e.Button == MouseButtons.Right)
        {
            // A new menu is built on each right-click. Disposal is posted with BeginInvoke so that
            // it runs after the Closed event has finished.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Restore", null, (_, _) =>
            {
                if (state.Maximized)
                {
                    ToggleTargetMax(state.Target);
                }
                else
                {
                    state.Frame.Visible = true;
                    state.Frame.BringToFront();
                }
            });
            menu.Items.Add("Minimize", null, (_, _) => MinimizeTargetWindow(state.Target));
            menu.Items.Add("Maximize", null, (_, _) =>
            {
                if (!state.Maximized)
                {
                    ToggleTargetMax(state.Target);
                }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Close", null, (_, _) => CloseTargetWindow(state.Target));
            menu.Closed += (_, _) => menu.BeginInvoke(menu.Dispose);
            menu.Show(source, e.Location);
            return;
        }

        // Only a left press on a frame that is not maximized starts a drag.
        if (e.Button != MouseButtons.Left || state.Maximized)
        {
            return;
        }

        state.Dragging = true;
        // The drag start is stored in workspace client coordinates, together with the frame's
        // location at that moment.
        state.DragStart = NativeWorkspace.PointToClient(System.Windows.Forms.Cursor.Position);
        state.DragOrigin = state.Frame.Location;
        state.Frame.BringToFront();
    }

    private void TargetTitleMouseMove(MdiTargetWindow state, System.Windows.Forms.MouseEventArgs e)
    {
        // Reads the live button state, so the move stops if the left button was released without a
        // MouseUp reaching this control.
        if (!state.Dragging || state.Maximized || (System.Windows.Forms.Control.MouseButtons & MouseButtons.Left) == 0)
        {
            return;
        }

        var current = NativeWorkspace.PointToClient(System.Windows.Forms.Cursor.Position);
        var maxX = Math.Max(0, NativeWorkspace.ClientSize.Width - state.Frame.Width);
        var maxY = Math.Max(0, NativeWorkspace.ClientSize.Height - state.Frame.Height);
        // The new position is the original location plus the cursor delta, kept inside the
        // workspace. For example, origin (48,40), start (100,10) and current (130,5) give (78,35).
        var newLeft = Math.Max(0, Math.Min(maxX, state.DragOrigin.X + current.X - state.DragStart.X));
        var newTop = Math.Max(0, Math.Min(maxY, state.DragOrigin.Y + current.Y - state.DragStart.Y));
        // A move that leaves the position unchanged skips the costly repaint.
        if (state.Frame.Left == newLeft && state.Frame.Top == newTop)
        {
            return;
        }

        var oldBounds = state.Frame.Bounds;
        state.Frame.Location = new Point(newLeft, newTop);
        RepaintMdiPointerTransition(state, oldBounds);
    }

    private void TargetResizeMouseDown(MdiTargetWindow state, System.Windows.Forms.MouseEventArgs e)
    {
        ActivateTargetFromChild(state.Target, false);
        if (state.Maximized || e.Button != MouseButtons.Left)
        {
            return;
        }

        state.Dragging = true;
        // Resizing, unlike dragging, works in screen coordinates, and it reuses RestoreBounds as
        // the size when the gesture began. This is why a resize is refused while the window is
        // maximized.
        state.DragStart = System.Windows.Forms.Cursor.Position;
        state.RestoreBounds = state.Frame.Bounds;
        state.Frame.BringToFront();
    }

    private void TargetResizeMouseMove(MdiTargetWindow state, System.Windows.Forms.MouseEventArgs e)
    {
        if (!state.Dragging || state.Maximized || (System.Windows.Forms.Control.MouseButtons & MouseButtons.Left) == 0)
        {
            return;
        }

        var current = System.Windows.Forms.Cursor.Position;
        var isChannel = state.Target.StartsWith("#", StringComparison.OrdinalIgnoreCase);
        var minWidth = isChannel ? 360 : 320;
        var minHeight = isChannel ? 220 : 180;
        // Width is the starting width plus the horizontal cursor delta, capped at the space right
        // of the frame and raised to the minimum. For example, 650 + 50 gives 700 if the workspace
        // has room.
        var newWidth = Math.Max(
            minWidth,
            Math.Min(
                NativeWorkspace.ClientSize.Width - state.Frame.Left,
                state.RestoreBounds.Width + (current.X - state.DragStart.X)));
        var newHeight = Math.Max(
            minHeight,
            Math.Min(
                NativeWorkspace.ClientSize.Height - state.Frame.Top,
                state.RestoreBounds.Height + (current.Y - state.DragStart.Y)));
        if (state.Frame.Width == newWidth && state.Frame.Height == newHeight)
        {
            return;
        }

        var oldBounds = state.Frame.Bounds;
        state.Frame.Size = new Size(newWidth, newHeight);
        RepaintMdiPointerTransition(state, oldBounds);
    }

    private void RepaintMdiPointerTransition(MdiTargetWindow state, Rectangle oldBounds)
    {
        if (NativeWorkspace.IsDisposed || !NativeWorkspace.IsHandleCreated)
        {
            return;
        }

        // Repaints the union of the old and new bounds, grown by 3 px and cut to the workspace,
        // then forces synchronous painting of the workspace and the frame.
        var damage = Rectangle.Union(oldBounds, state.Frame.Bounds);
        damage.Inflate(3, 3);
        damage.Intersect(NativeWorkspace.ClientRectangle);
        if (damage.Width <= 0 || damage.Height <= 0)
        {
            return;
        }

        NativeWorkspace.Invalidate(damage, true);
        NativeWorkspace.Update();
        state.Frame.Invalidate(true);
        state.Frame.Update();
    }

    private void FinishMdiPointerMove(MdiTargetWindow state)
    {
        if (!state.Dragging)
        {
            return;
        }

        state.Dragging = false;
        if (NativeWorkspace.IsDisposed || !NativeWorkspace.IsHandleCreated)
        {
            return;
        }

        // When a gesture ends, the whole workspace is invalidated and painted at once.
        NativeWorkspace.Invalidate(true);
        NativeWorkspace.Update();
    }

    private void RenderTargetWindow(string target)
    {
        if (!_mdiWindows.TryGetValue(target, out var state))
        {
            return;
        }

        state.Title.Text = TargetWindowTitle(target);
        // A channel caption gets " - topic" appended when a non-empty topic is stored.
        if (target.StartsWith("#", StringComparison.OrdinalIgnoreCase) && _topics.TryGetValue(target, out var topic) && topic.Length > 0)
        {
            state.Title.Text += $" - {topic}";
        }

        if (_buffers.TryGetValue(target, out var lines))
        {
            RenderNativeLines(state.Chat, lines);
        }
        RefreshTargetNickList(target);
    }

    /// <summary>
    /// Redraws only the transcript and leaves the caption and the nick list as they are.
    /// </summary>
    private void RenderTargetTranscriptOnly(string target)
    {
        if (!_mdiWindows.TryGetValue(target, out var state))
        {
            return;
        }

        if (_buffers.TryGetValue(target, out var lines))
        {
            RenderNativeLines(state.Chat, lines);
        }
    }

    /// <summary>
    /// Rebuilds a channel's nick list sorted by UserRank, then by bare nick ignoring case, while
    /// keeping the selection and scroll position. BeginUpdate/EndUpdate in try/finally keeps the
    /// list from drawing halfway through the rebuild.
    /// </summary>
    private void RefreshTargetNickList(string target)
    {
        if (!_mdiWindows.TryGetValue(target, out var state) || state.NickList is null)
        {
            return;
        }

        // TopIndex is read only when the list has items; otherwise 0 is used.
        var previousTop = state.NickList.Items.Count > 0 ? state.NickList.TopIndex : 0;
        var selected = SelectedNick(state.NickList);
        state.NickList.BeginUpdate();
        try
        {
            state.NickList.Items.Clear();
            if (_channelUsers.TryGetValue(target, out var users))
            {
                foreach (var user in users.OrderBy(UserRank).ThenBy(BareNick, StringComparer.OrdinalIgnoreCase))
                {
                    state.NickList.Items.Add(user);
                }
            }
            if (!string.IsNullOrWhiteSpace(selected))
            {
                for (var i = 0; i < state.NickList.Items.Count; i++)
                {
                    // The old selection is restored by comparing each item's bare nick with the
                    // previous selection, ignoring case.
                    if (BareNick(state.NickList.Items[i]?.ToString() ?? string.Empty).Equals(selected, StringComparison.OrdinalIgnoreCase))
                    {
                        state.NickList.SelectedIndex = i;
                        break;
                    }
                }
            }
            if (state.NickList.Items.Count > 0)
            {
                // The old scroll position is clamped to the new item count. For example, a
                // previous top of 40 with 12 items becomes 11.
                state.NickList.TopIndex = Math.Max(0, Math.Min(previousTop, state.NickList.Items.Count - 1));
            }
        }
        finally
        {
            state.NickList.EndUpdate();
        }
    }
}
