/*
 * Draws and drives the WinForms-hosted window chrome inside the WPF window, and routes keyboard
 * input for the input boxes and the nick list. The chrome consists of rounded caption buttons,
 * one-pixel border strips and a resize grip for windows kept in _mdiWindows. The channel window
 * can be dragged, resized, maximized and restored within NativeWorkspace. Drag and resize share
 * _channelDragging and _channelDragStart, so each MouseMove handler depends on its MouseDown
 * having run first. Keys go to shared navigation shortcuts, formatting characters, WM_VSCROLL
 * transcript scrolling, Tab completion of nicks (state in the _mentionCompletion* fields) and a
 * per-target input history.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingSystemIcons = System.Drawing.SystemIcons;
using WinFormsButton = System.Windows.Forms.Button;
using WinFormsCheckBox = System.Windows.Forms.CheckBox;
using WinFormsCheckedListBox = System.Windows.Forms.CheckedListBox;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsComboBox = System.Windows.Forms.ComboBox;
using WinFormsForm = System.Windows.Forms.Form;
using WinFormsFormBorderStyle = System.Windows.Forms.FormBorderStyle;
using WinFormsFormWindowState = System.Windows.Forms.FormWindowState;
using WinFormsKeys = System.Windows.Forms.Keys;
using WinFormsLabel = System.Windows.Forms.Label;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormsMouseButtons = System.Windows.Forms.MouseButtons;
using WinFormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WinFormsProgressBar = System.Windows.Forms.ProgressBar;
using WinFormsPadding = System.Windows.Forms.Padding;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using WinFormsScrollBar = System.Windows.Forms.VScrollBar;
using WinFormsSendKeys = System.Windows.Forms.SendKeys;
using WinFormsTab = System.Windows.Forms.TabControl;
using WinFormsTextBox = System.Windows.Forms.TextBox;
using WinFormsTimer = System.Windows.Forms.Timer;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WinFormsTreeNode = System.Windows.Forms.TreeNode;
using WinFormsTreeView = System.Windows.Forms.TreeView;

namespace dIRC;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns early unless the button's Tag is an MdiCaptionButtonTag. Otherwise it fills a
    /// rounded rectangle with the button's BackColor and outlines it, then draws the glyph on top.
    /// The outline is white while the owning title panel's Tag is "Active" and light grey
    /// otherwise, so RefreshMdiCaptionStates must set that tag before the repaint.
    /// </summary>
    private static void PaintNativeCaptionButton(WinFormsButton b, DrawingGraphics g)
    {
        if (b.Tag is not MdiCaptionButtonTag tag) return;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // The half-pixel inset puts the 1-pixel pen on pixel centres, and the -1.5 keeps the right
        // and bottom strokes inside the client area; Math.Max keeps the rectangle at least one
        // unit wide on very small buttons.
        var rect = new RectangleF(.5f, .5f, Math.Max(1, b.ClientSize.Width - 1.5f), Math.Max(1, b.ClientSize.Height - 1.5f));
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // This is the size of each arc's bounding box, so every corner has a radius of 3 pixels.
        float r = 6;
        path.AddArc(rect.Left, rect.Top, r, r, 180, 90);
        path.AddArc(rect.Right - r, rect.Top, r, r, 270, 90);
        path.AddArc(rect.Right - r, rect.Bottom - r, r, r, 0, 90);
        path.AddArc(rect.Left, rect.Bottom - r, r, r, 90, 90);
        path.CloseFigure();
        using var brush = new System.Drawing.SolidBrush(b.BackColor);
        var active = string.Equals(tag.TitlePanel.Tag as string, "Active", StringComparison.Ordinal);
        using var hot = new System.Drawing.Pen(active ? DrawingColor.White : C(222, 230, 238), 1f);
        g.FillPath(brush, path);
        g.DrawPath(hot, path);
        PaintNativeCaptionGlyph(b, g);
    }

    /// <summary>
    /// Antialiasing is switched off so the 1–2 pixel glyph lines stay crisp. Glyphs are centred on
    /// the client centre: "min" draws an 8-pixel bar 4 pixels below the centre, "max" draws an 8×8
    /// square, and any other Kind draws an X. For example, on a 20×20 button cx = cy = 10, so the
    /// minimize bar runs from (6,14) to (14,14).
    /// </summary>
    private static void PaintNativeCaptionGlyph(WinFormsButton b, DrawingGraphics g)
    {
        if (b.Tag is not MdiCaptionButtonTag tag) return;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        int cx = b.ClientSize.Width / 2, cy = b.ClientSize.Height / 2;
        if (tag.Kind == "min")
        {
            using var pen = new System.Drawing.Pen(DrawingColor.White, 2);
            g.DrawLine(pen, cx - 4, cy + 4, cx + 4, cy + 4);
        }
        else if (tag.Kind == "max")
        {
            using var pen = new System.Drawing.Pen(DrawingColor.White, 1.5f);
            g.DrawRectangle(pen, cx - 4, cy - 4, 8, 8);
        }
        else
        {
            using var pen = new System.Drawing.Pen(DrawingColor.White, 2);
            g.DrawLine(pen, cx - 4, cy - 4, cx + 4, cy + 4);
            g.DrawLine(pen, cx + 4, cy - 4, cx - 4, cy + 4);
        }
    }

    /// <summary>
    /// A window counts as active only while its frame is visible and its key matches _activeTarget
    /// without regard to case. The Active/Inactive mode is written into both tags before the
    /// invalidations, because PaintNativeCaptionButton reads TitlePanel.Tag to choose the button
    /// outline.
    /// </summary>
    private void RefreshMdiCaptionStates()
    {
        foreach (var item in _mdiWindows)
        {
            var state = item.Value;
            var active = state.Frame.Visible && item.Key.Equals(_activeTarget, StringComparison.OrdinalIgnoreCase);
            var mode = active ? "Active" : "Inactive";
            state.Frame.Tag = mode;
            state.TitlePanel.Tag = mode;
            state.Frame.BackColor = active ? C(0, 84, 227) : C(141, 169, 197);
            state.Title.ForeColor = DrawingColor.White;
            SetMdiBorderEdgeColor(state, active);
            state.Frame.Invalidate();
            state.TitlePanel.Invalidate();
            if (state.CaptionButtons != null)
                foreach (var control in state.CaptionButtons.Controls)
                    if (control is WinFormsButton button) ApplyNativeCaptionButtonStyle(button);
        }
    }

    /// <summary>
    /// The strip is disabled and not a tab stop, so it never takes focus. Its starting colour is
    /// the same as the inactive edge colour in SetMdiBorderEdgeColor.
    /// </summary>
    private static WinFormsPanel CreateMdiBorderEdge()
    {
        var edge = new WinFormsPanel();
        edge.BackColor = C(110, 137, 163);
        edge.Margin = WinFormsPadding.Empty;
        edge.Padding = WinFormsPadding.Empty;
        edge.TabStop = false;
        edge.Enabled = false;
        return edge;
    }

    /// <summary>
    /// Lays 1-pixel strips along each side, inset 3 pixels from every corner. For a 400×300 frame:
    /// top (3,0,394,1), bottom (3,299,394,1), left (0,3,1,294), right (399,3,1,294). The Math.Max
    /// guards keep sizes and positions from going negative.
    /// </summary>
    private static void PositionMdiBorderEdges(WinFormsControl frame, WinFormsControl top, WinFormsControl right, WinFormsControl bottom, WinFormsControl left)
    {
        int w = Math.Max(1, frame.ClientSize.Width), h = Math.Max(1, frame.ClientSize.Height);
        int innerW = Math.Max(0, w - 6), innerH = Math.Max(0, h - 6);
        top.Bounds = new System.Drawing.Rectangle(3, 0, innerW, 1);
        bottom.Bounds = new System.Drawing.Rectangle(3, Math.Max(0, h - 1), innerW, 1);
        left.Bounds = new System.Drawing.Rectangle(0, 3, 1, innerH);
        right.Bounds = new System.Drawing.Rectangle(Math.Max(0, w - 1), 3, 1, innerH);
    }

    /// <summary>
    /// Raises the strips above sibling controls in the frame so the border outline is not covered.
    /// </summary>
    private static void BringMdiBorderEdgesToFront(WinFormsControl top, WinFormsControl right, WinFormsControl bottom, WinFormsControl left)
    {
        top.BringToFront();
        right.BringToFront();
        bottom.BringToFront();
        left.BringToFront();
    }

    /// <summary>
    /// After recolouring, the edges are raised again and the resize grip is raised last, so the
    /// grip stays topmost over the strips.
    /// </summary>
    private static void SetMdiBorderEdgeColor(MdiTargetWindow state, bool active)
    {
        var color = active ? C(0, 60, 157) : C(110, 137, 163);
        state.BorderTop.BackColor = color;
        state.BorderRight.BackColor = color;
        state.BorderBottom.BackColor = color;
        state.BorderLeft.BackColor = color;
        BringMdiBorderEdgesToFront(state.BorderTop, state.BorderRight, state.BorderBottom, state.BorderLeft);
        state.ResizeGrip.BringToFront();
    }

    /// <summary>
    /// Makes a transparent 12×12 hit area that shows the diagonal resize cursor. It is anchored to
    /// the right and bottom so it follows the frame's corner when the frame is resized.
    /// </summary>
    private static WinFormsControl CreateResizeGrip()
    {
        var panel = new WinFormsPanel();
        panel.Size = new System.Drawing.Size(12, 12);
        panel.Cursor = System.Windows.Forms.Cursors.SizeNWSE;
        panel.BackColor = System.Drawing.Color.Transparent;
        panel.Anchor = System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;
        return panel;
    }

    /// <summary>
    /// Puts the grip 2 pixels in from the bottom-right corner; a 400×300 client area with a 12×12
    /// grip gives (386,286). Math.Max keeps it at 2 or more on windows smaller than the grip.
    /// </summary>
    private static void PositionResizeGrip(WinFormsControl window, WinFormsControl grip)
        => grip.Location = new System.Drawing.Point(Math.Max(2, window.ClientSize.Width - grip.Width - 2), Math.Max(2, window.ClientSize.Height - grip.Height - 2));

    /// <summary>
    /// Size is clamped to the range from the minimum up to the workspace size, and the minimum wins
    /// when the workspace is smaller. Position is then clamped so the window fits inside the
    /// workspace. Example: workspace 800×600, window 900×200 at (100,50), minimum 360×220 gives
    /// width 800, height 220, left 0, top 50.
    /// </summary>
    private void ClampWindowToWorkspace(WinFormsControl window, int minWidth, int minHeight)
    {
        var maxWidth = Math.Max(minWidth, NativeWorkspace.ClientSize.Width);
        var maxHeight = Math.Max(minHeight, NativeWorkspace.ClientSize.Height);
        var width = Math.Min(Math.Max(minWidth, window.Width), maxWidth);
        var height = Math.Min(Math.Max(minHeight, window.Height), maxHeight);
        var left = Math.Max(0, Math.Min(window.Left, Math.Max(0, NativeWorkspace.ClientSize.Width - width)));
        var top = Math.Max(0, Math.Min(window.Top, Math.Max(0, NativeWorkspace.ClientSize.Height - height)));
        window.Bounds = new System.Drawing.Rectangle(left, top, width, height);
    }

    /// <summary>
    /// Does nothing for zero-sized controls, and the diameter never drops below 2. The -1 offsets
    /// keep the right and bottom arcs inside the control. The previous region is disposed before it
    /// is replaced.
    /// </summary>
    private static void ApplyRoundedRegion(WinFormsControl control, int radius)
    {
        if (control.Width <= 0 || control.Height <= 0) return;
        var diameter = Math.Max(2, radius * 2);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(0, 0, diameter, diameter, 180, 90);
        path.AddArc(control.Width - diameter - 1, 0, diameter, diameter, 270, 90);
        path.AddArc(control.Width - diameter - 1, control.Height - diameter - 1, diameter, diameter, 0, 90);
        path.AddArc(0, control.Height - diameter - 1, diameter, diameter, 90, 90);
        path.CloseFigure();
        control.Region?.Dispose();
        control.Region = new System.Drawing.Region(path);
    }

    /// <summary>
    /// Clearing the drag flag stops a MouseMove that is still in progress from moving the hidden
    /// window.
    /// </summary>
    private void MinimizeChannelWindow()
    {
        ChannelWindow.Visible = false;
        _channelDragging = false;
    }

    /// <summary>
    /// Restoring reapplies the saved bounds and then clamps them to the current workspace.
    /// Maximizing first saves the bounds, then fills the workspace, but never below 360×220. In
    /// both cases the window is shown, and the private window is kept above it.
    /// </summary>
    private void ToggleChannelMax()
    {
        ActivateUnderlyingTarget();
        if (_channelMaximized) { ChannelWindow.Bounds = _channelRestoreBounds; _channelMaximized = false; ClampWindowToWorkspace(ChannelWindow, 360, 220); }
        else { _channelRestoreBounds = ChannelWindow.Bounds; ChannelWindow.Bounds = new System.Drawing.Rectangle(0, 0, Math.Max(360, NativeWorkspace.ClientSize.Width), Math.Max(220, NativeWorkspace.ClientSize.Height)); _channelMaximized = true; }
        ChannelWindow.Visible = true;
        if (PrivateWindow.Visible) PrivateWindow.BringToFront();
    }

    /// <summary>
    /// Closes the target only if the last non-query target is a channel that still has a buffer; in
    /// every other case the window is only hidden.
    /// </summary>
    private void CloseChannelWindow()
    {
        var target = _lastNonQueryTarget;
        if (target.StartsWith('#') && _buffers.ContainsKey(target)) { CloseTarget(target, true); return; }
        MinimizeChannelWindow();
    }

    /// <summary>
    /// A right-click builds a new context menu each time. BeginInvoke defers its disposal until the
    /// Closed event has finished. Close is offered only for channel targets. A left-click starts a
    /// drag unless the window is maximized; the start point is taken in workspace client
    /// coordinates together with the window's origin.
    /// </summary>
    private void NativeChannelTitle_MouseDown(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        ActivateUnderlyingTarget();
        if (e.Button == WinFormsMouseButtons.Right)
        {
            var menu = new WinFormsContextMenuStrip();
            menu.Items.Add("Restore", null, (_, _) => { if (_channelMaximized) ToggleChannelMax(); else ChannelWindow.Visible = true; });
            menu.Items.Add("Minimize", null, (_, _) => MinimizeChannelWindow());
            menu.Items.Add("Maximize", null, (_, _) => { if (!_channelMaximized) ToggleChannelMax(); });
            menu.Items.Add(new WinFormsToolStripSeparator());
            if (_lastNonQueryTarget.StartsWith('#')) menu.Items.Add("Close", null, (_, _) => CloseChannelWindow());
            menu.Closed += (_, _) => menu.BeginInvoke(menu.Dispose);
            if (sender is WinFormsControl owner) menu.Show(owner, e.Location);
            return;
        }
        if (e.Button != WinFormsMouseButtons.Left || _channelMaximized) return;
        _channelDragging = true;
        _channelDragStart = NativeWorkspace.PointToClient(System.Windows.Forms.Cursor.Position);
        _channelDragOrigin = ChannelWindow.Location;
    }

    private void NativeChannelTitle_MouseMove(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        // Also stops once the left button is no longer held, which covers a missed MouseUp. The
        // new location is the origin plus the cursor delta, clamped to the workspace. Example:
        // origin (50,40), start (100,10), cursor (130,25) gives (80,55) if that fits.
        if (!_channelDragging || _channelMaximized || (System.Windows.Forms.Control.MouseButtons & WinFormsMouseButtons.Left) == 0) return;
        var p = NativeWorkspace.PointToClient(System.Windows.Forms.Cursor.Position);
        var left = Math.Max(0, Math.Min(Math.Max(0, NativeWorkspace.ClientSize.Width - ChannelWindow.Width), _channelDragOrigin.X + p.X - _channelDragStart.X));
        var top = Math.Max(0, Math.Min(Math.Max(0, NativeWorkspace.ClientSize.Height - ChannelWindow.Height), _channelDragOrigin.Y + p.Y - _channelDragStart.Y));
        ChannelWindow.Location = new System.Drawing.Point(left, top);
    }

    /// <summary>
    /// The flag is shared with resizing, so this also ends a resize that started on the title.
    /// </summary>
    private void NativeChannelTitle_MouseUp(object? sender, System.Windows.Forms.MouseEventArgs e) => _channelDragging = false;

    /// <summary>
    /// Unlike the title drag, this uses screen coordinates. It reuses _channelRestoreBounds to hold
    /// the starting bounds. That value is read back only after ToggleChannelMax has captured fresh
    /// bounds on maximize.
    /// </summary>
    private void NativeChannelResize_MouseDown(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        ActivateUnderlyingTarget();
        if (_channelMaximized || e.Button != WinFormsMouseButtons.Left) return;
        _channelDragging = true;
        _channelDragStart = System.Windows.Forms.Cursor.Position;
        _channelRestoreBounds = ChannelWindow.Bounds;
    }

    /// <summary>
    /// Width is the start width plus the horizontal cursor delta, capped so the right edge stays in
    /// the workspace; the 360 minimum is applied last, so it wins. Example: start width 500, delta
    /// +80, room 700 gives 580.
    /// </summary>
    private void NativeChannelResize_MouseMove(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (!_channelDragging || _channelMaximized || (System.Windows.Forms.Control.MouseButtons & WinFormsMouseButtons.Left) == 0) return;
        var p = System.Windows.Forms.Cursor.Position;
        var width = Math.Max(360, Math.Min(NativeWorkspace.ClientSize.Width - ChannelWindow.Left, _channelRestoreBounds.Width + p.X - _channelDragStart.X));
        var height = Math.Max(220, Math.Min(NativeWorkspace.ClientSize.Height - ChannelWindow.Top, _channelRestoreBounds.Height + p.Y - _channelDragStart.Y));
        ChannelWindow.Size = new System.Drawing.Size(width, height);
    }

    /// <summary>
    /// A null brush or any brush that is not a solid colour maps to black.
    /// </summary>
    private static System.Drawing.Color ToNativeColor(System.Windows.Media.Brush? brush)
        => brush is System.Windows.Media.SolidColorBrush sb ? System.Drawing.Color.FromArgb(sb.Color.A, sb.Color.R, sb.Color.G, sb.Color.B) : System.Drawing.Color.Black;

    /// <summary>
    /// Codes 0–15 each map to a fixed colour; any other code falls back to black.
    /// </summary>
    private static System.Drawing.Color NativeMircColor(int code) => code switch
    {
        0 => System.Drawing.Color.White,
        1 => System.Drawing.Color.Black,
        2 => System.Drawing.Color.FromArgb(0, 0, 127),
        3 => System.Drawing.Color.FromArgb(0, 147, 0),
        4 => System.Drawing.Color.Red,
        5 => System.Drawing.Color.FromArgb(127, 0, 0),
        6 => System.Drawing.Color.FromArgb(156, 0, 156),
        7 => System.Drawing.Color.FromArgb(252, 127, 0),
        8 => System.Drawing.Color.Yellow,
        9 => System.Drawing.Color.FromArgb(0, 252, 0),
        10 => System.Drawing.Color.FromArgb(0, 147, 147),
        11 => System.Drawing.Color.Cyan,
        12 => System.Drawing.Color.FromArgb(0, 0, 252),
        13 => System.Drawing.Color.Magenta,
        14 => System.Drawing.Color.FromArgb(127, 127, 127),
        15 => System.Drawing.Color.FromArgb(210, 210, 210),
        _ => System.Drawing.Color.Black
    };

    /// <summary>
    /// Returns true when the key was consumed. Ctrl+Tab cycles through all targets, Ctrl+N through
    /// '#' channels and Ctrl+Q through queries, in _switchButtons order. Esc is consumed only while
    /// the active window's frame is visible. Alt+1..9 selects by position, so Alt+3 gives index 2,
    /// and the key is consumed even when no target exists at that position.
    /// </summary>
    private bool HandleNativeNavigationKey(System.Windows.Forms.KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == WinFormsKeys.Tab) { CycleTargets(_switchButtons.Keys.ToList()); return true; }
        if (e.Control && e.KeyCode == WinFormsKeys.N) { CycleTargets(_switchButtons.Keys.Where(t => t.StartsWith('#')).ToList()); return true; }
        if (e.Control && e.KeyCode == WinFormsKeys.Q) { CycleTargets(_switchButtons.Keys.Where(IsQueryTarget).ToList()); return true; }
        if (e.Alt && e.KeyCode == WinFormsKeys.X) { ToggleTargetMax(_activeTarget); return true; }
        if (e.Alt && e.KeyCode == WinFormsKeys.Z) { CloseTargetWindow(_activeTarget); return true; }
        if (e.KeyCode == WinFormsKeys.Escape && _mdiWindows.TryGetValue(_activeTarget, out var escWindow) && escWindow.Frame.Visible) { MinimizeTargetWindow(_activeTarget); return true; }
        if (e.Alt && e.KeyCode >= WinFormsKeys.D1 && e.KeyCode <= WinFormsKeys.D9)
        {
            var index = e.KeyCode - WinFormsKeys.D1;
            var keys = _switchButtons.Keys.ToList();
            if (index < keys.Count) SwitchTarget(keys[index]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Suppressing the key press keeps a consumed shortcut from also typing a character into the
    /// control.
    /// </summary>
    private void NativeCommonKeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
    {
        if (HandleNativeNavigationKey(e)) e.SuppressKeyPress = true;
    }

    /// <summary>
    /// Ctrl+PageUp/PageDown scroll by one line and plain PageUp/PageDown by one page; these are the
    /// Win32 SB_* scroll codes 0–3. Ctrl+Home and Ctrl+End jump to the top (6) or bottom (7), but
    /// only while the box is empty so that otherwise they still move the caret. Ctrl+B/U/R/I/K/O
    /// replace the selection with a control character and leave the caret just after it.
    /// </summary>
    private bool HandleClassicEditboxKey(WinFormsTextBox input, System.Windows.Forms.KeyEventArgs e)
    {
        if (e.KeyCode == WinFormsKeys.PageUp || e.KeyCode == WinFormsKeys.PageDown)
        {
            int code = e.KeyCode == WinFormsKeys.PageUp ? (e.Control ? 0 : 2) : (e.Control ? 1 : 3);
            ScrollActiveTranscript(code);
            return true;
        }
        if (e.Control && input.Text.Length == 0 && (e.KeyCode == WinFormsKeys.Home || e.KeyCode == WinFormsKeys.End))
        {
            ScrollActiveTranscript(e.KeyCode == WinFormsKeys.Home ? 6 : 7);
            return true;
        }
        if (e.Control && !e.Alt)
        {
            char token = e.KeyCode switch { WinFormsKeys.B => '\u0002', WinFormsKeys.U => '\u001f', WinFormsKeys.R => '\u0016', WinFormsKeys.I => '\u001d', WinFormsKeys.K => '\u0003', WinFormsKeys.O => '\u000f', _ => '\0' };
            if (token != '\0')
            {
                int caret = input.SelectionStart;
                input.SelectedText = token.ToString();
                input.SelectionStart = caret + 1;
                input.SelectionLength = 0;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Does nothing unless the active target has a window whose chat control already has a handle;
    /// the scroll code is passed as wParam.
    /// </summary>
    private void ScrollActiveTranscript(int scrollCode)
    {
        if (_mdiWindows.TryGetValue(_activeTarget, out var state) && state.Chat.IsHandleCreated)
            SendMessageW(state.Chat.Handle, WM_VSCROLL, new IntPtr(scrollCode), IntPtr.Zero);
    }

    /// <summary>
    /// The checks run in a fixed order. Plain Up and Down move through the history, then editbox
    /// keys are tried, then plain Tab completion. If Tab is not consumed it falls through, and
    /// modified Tabs reach the navigation shortcuts. Shift+Tab moves focus to the nick list. On
    /// Enter the text is trimmed and the box cleared before the empty check, so whitespace-only
    /// input just clears the box. Ctrl+Enter sends text that starts with '/' as chat instead of a
    /// command.
    /// </summary>
    private void NativeInputBox_KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
    {
        if (!e.Control && !e.Alt && !e.Shift && (e.KeyCode == WinFormsKeys.Up || e.KeyCode == WinFormsKeys.Down))
        {
            NavigateInputHistory(_activeTarget, InputBox, e.KeyCode == WinFormsKeys.Up ? -1 : 1);
            e.SuppressKeyPress = true;
            return;
        }
        if (HandleClassicEditboxKey(InputBox, e)) { e.SuppressKeyPress = true; return; }
        if (!e.Control && !e.Alt && !e.Shift && e.KeyCode == WinFormsKeys.Tab && HandleClassicTab(_activeTarget, InputBox)) { e.Handled = true; e.SuppressKeyPress = true; return; }
        if (HandleNativeNavigationKey(e)) { e.SuppressKeyPress = true; return; }
        if (e.Shift && e.KeyCode == WinFormsKeys.Tab) { NickList.Focus(); e.SuppressKeyPress = true; return; }
        if (e.KeyCode != WinFormsKeys.Enter) return;
        e.SuppressKeyPress = true;
        var sendAsText = e.Control;
        var text = InputBox.Text.Trim();
        InputBox.Clear();
        if (text.Length == 0) return;
        RememberInput(_activeTarget, text);
        if (!sendAsText && text.StartsWith('/')) HandleCommand(text);
        else SendChat(_activeTarget, text);
    }

    /// <summary>
    /// If the box is empty and a private sender is known, it pre-fills "/msg &lt;nick&gt; " with
    /// the caret at the end. Otherwise only channel targets try nick completion, and everything
    /// else returns false.
    /// </summary>
    private bool HandleClassicTab(string target, WinFormsTextBox input)
    {
        if (string.IsNullOrEmpty(input.Text) && !string.IsNullOrWhiteSpace(_lastPrivateSender)) { input.Text = $"/msg {_lastPrivateSender} "; input.SelectionStart = input.Text.Length; input.SelectionLength = 0; return true; }
        return target.StartsWith('#') && TryCompleteMention(target, input);
    }

    /// <summary>
    /// The word around the caret is located, but only the part before the caret is used as the
    /// prefix, while the replacement overwrites up to the word's end. The match list is rebuilt
    /// unless the channel, the word start and the text all match the last completion. Own nick is
    /// excluded, and matches are de-duplicated and sorted without regard to case. A lone "@"
    /// matches everyone, while an empty word without "@" completes nothing. Example: users alice
    /// and Alan with "al" typed: Tab gives "Alan", Tab again gives "alice", then it wraps.
    /// </summary>
    private bool TryCompleteMention(string channel, WinFormsTextBox input)
    {
        if (!_channelUsers.TryGetValue(channel, out var users) || users.Count == 0) return false;
        var text = input.Text ?? string.Empty;
        var caret = Math.Max(0, Math.Min(input.SelectionStart, text.Length));
        var start = caret; while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
        var end = caret; while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
        var token = text.Substring(start, caret - start);
        if (!_mentionCompletionTarget.Equals(channel, StringComparison.OrdinalIgnoreCase) || _mentionCompletionTokenStart != start || _mentionCompletionLastText != text || _mentionCompletionMatches.Count == 0)
        {
            var seed = token.StartsWith('@') ? token[1..] : token; if (!token.StartsWith('@') && seed.Length == 0) return false;
            var matches = users.Select(BareNick).Where(n => !n.Equals(_currentNick, StringComparison.OrdinalIgnoreCase) && n.StartsWith(seed, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            if (matches.Count == 0) return false;
            _mentionCompletionTarget = channel; _mentionCompletionSeed = (token.StartsWith('@') ? "@" : "") + seed; _mentionCompletionTokenStart = start; _mentionCompletionMatches = matches; _mentionCompletionIndex = -1;
        }
        _mentionCompletionIndex = (_mentionCompletionIndex + 1) % _mentionCompletionMatches.Count;
        var replacement = (_mentionCompletionSeed.StartsWith('@') ? "@" : "") + _mentionCompletionMatches[_mentionCompletionIndex];
        var updated = text[..start] + replacement + text[end..];
        input.Text = updated; input.SelectionStart = start + replacement.Length; input.SelectionLength = 0; _mentionCompletionLastText = updated;
        return true;
    }

    /// <summary>
    /// The visible private target is activated first so that history and sending use the query.
    /// There is no Tab completion or Shift+Tab focus switch here.
    /// </summary>
    private void NativePrivateInputBox_KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
    {
        ActivateVisiblePrivateTarget();
        if (!e.Control && !e.Alt && !e.Shift && (e.KeyCode == WinFormsKeys.Up || e.KeyCode == WinFormsKeys.Down))
        {
            NavigateInputHistory(_activeTarget, PrivateInputBox, e.KeyCode == WinFormsKeys.Up ? -1 : 1);
            e.SuppressKeyPress = true;
            return;
        }
        if (HandleClassicEditboxKey(PrivateInputBox, e)) { e.SuppressKeyPress = true; return; }
        if (HandleNativeNavigationKey(e)) { e.SuppressKeyPress = true; return; }
        if (e.KeyCode != WinFormsKeys.Enter) return;
        e.SuppressKeyPress = true;
        var sendAsText = e.Control;
        var text = PrivateInputBox.Text.Trim();
        PrivateInputBox.Clear();
        if (text.Length == 0) return;
        RememberInput(_activeTarget, text);
        if (!sendAsText && text.StartsWith('/')) HandleCommand(text);
        else SendChat(_activeTarget, text);
    }

    /// <summary>
    /// Shift+Tab returns focus to the main input box, the reverse of the input box's Shift+Tab.
    /// </summary>
    private void NativeNickList_KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
    {
        if (HandleNativeNavigationKey(e)) { e.SuppressKeyPress = true; return; }
        if (e.Shift && e.KeyCode == WinFormsKeys.Tab) { InputBox.Focus(); e.SuppressKeyPress = true; }
    }

    /// <summary>
    /// Opens or switches to the selected nick's target, except for one's own nick.
    /// </summary>
    private void NativeNickList_MouseDoubleClick(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        var nick = SelectedNick();
        if (nick != null && !nick.Equals(_currentNick, StringComparison.OrdinalIgnoreCase)) SwitchTarget(nick);
    }

    /// <summary>
    /// The context menu is opened on mouse up rather than mouse down.
    /// </summary>
    private void NativeNickList_MouseUp(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Button == WinFormsMouseButtons.Right) ShowNickContextMenu();
    }

    /// <summary>
    /// Blank text and consecutive duplicates are not stored. The list keeps only the 100 newest
    /// entries. The index is reset to Count, the blank slot past the newest entry.
    /// </summary>
    private void RememberInput(string target, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!_inputHistory.TryGetValue(target, out var history)) _inputHistory[target] = history = new List<string>();
        if (history.Count == 0 || !history[^1].Equals(text, StringComparison.Ordinal)) history.Add(text);
        if (history.Count > 100) history.RemoveRange(0, history.Count - 100);
        _inputHistoryIndex[target] = history.Count;
    }

    /// <summary>
    /// The index stays within 0..Count, where Count means an empty box. With history [a,b,c] and
    /// index 3: Up shows "c", three more Ups stop at "a", and Down from index 2 clears the box. The
    /// caret is put at the end of the text.
    /// </summary>
    private void NavigateInputHistory(string target, WinFormsTextBox input, int direction)
    {
        if (!_inputHistory.TryGetValue(target, out var history) || history.Count == 0) return;
        var index = _inputHistoryIndex.TryGetValue(target, out var stored) ? stored : history.Count;
        index = Math.Max(0, Math.Min(history.Count, index + direction)); _inputHistoryIndex[target] = index;
        input.Text = index >= history.Count ? string.Empty : history[index]; input.SelectionStart = input.Text.Length; input.SelectionLength = 0;
    }
}
