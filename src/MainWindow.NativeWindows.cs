/*
 * Assembles the two child windows hosted in NativeWorkspace from the shared layout helpers. The
 * channel window has a transcript, a nick list and an input box. The private window has only a
 * transcript and an input, and it starts hidden. Each window gets a caption with drag and
 * double-click-to-maximize handlers, a resize grip, and a rounded region that is rebuilt whenever
 * the size changes. Caption buttons keep their hover and press state in an MdiCaptionButtonTag,
 * and they take their colors from that state and from the caption panel's "Active" Tag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsButton = System.Windows.Forms.Button;
using WinFormsPadding = System.Windows.Forms.Padding;

namespace dIRC;

public partial class MainWindow
{
    /// <summary>
    /// Builds the 760 by 460 channel window at (24, 20). Caption buttons receive titlePanel so
    /// their colors follow that panel's Tag rather than the frame's.
    /// </summary>
    private void CreateNativeChannelWindow(Font titleFont)
    {
        ChannelWindow = CreateMdiFrame(new Size(760, 460), new Point(24, 20));
        NativeWorkspace.Controls.Add(ChannelWindow);

        var layout = CreateMdiLayout();
        ChannelWindow.Controls.Add(layout);

        var titlePanel = CreateMdiTitlePanel();
        layout.Controls.Add(titlePanel, 0, 0);
        var titleLayout = CreateMdiTitleLayout();
        titlePanel.Controls.Add(titleLayout);
        var icon = CreateMdiTitleIcon();
        titleLayout.Controls.Add(icon, 0, 0);
        ChildTitle = CreateMdiTitleLabel("Status - dIRC", titleFont);
        titleLayout.Controls.Add(ChildTitle, 1, 0);
        titleLayout.Controls.Add(CreateTitleButtonStrip(titlePanel, MinimizeChannelWindow, ToggleChannelMax, CloseChannelWindow), 2, 0);

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            ColumnCount = 2,
            RowCount = 1,
            Margin = WinFormsPadding.Empty,
            Padding = WinFormsPadding.Empty
        };
        // The transcript takes all width left over after the fixed 160-pixel nick column.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        layout.Controls.Add(body, 0, 1);

        ChatBox = CreateNativeTranscript();
        body.Controls.Add(ChatBox, 0, 0);

        // The host's 1-pixel left padding leaves a strip of its own background showing, which acts
        // as a divider between the transcript and the nick list.
        var nickHost = new WinFormsPanel
        {
            Dock = DockStyle.Fill,
            BackColor = C(172, 168, 153),
            Padding = new Padding(1, 0, 0, 0),
            Margin = WinFormsPadding.Empty
        };
        NickList = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Color.Black,
            IntegralHeight = false
        };
        nickHost.Controls.Add(NickList);
        body.Controls.Add(nickHost, 1, 0);

        // The 1-pixel top padding works the same way, drawing a line above the input box.
        var inputHost = new WinFormsPanel
        {
            Dock = DockStyle.Fill,
            BackColor = C(127, 157, 185),
            Padding = new Padding(0, 1, 0, 0),
            Margin = WinFormsPadding.Empty
        };
        InputBox = CreateNativeInput();
        inputHost.Controls.Add(InputBox);
        layout.Controls.Add(inputHost, 0, 2);

        // The grip is added after the layout and brought to the front so the docked layout does
        // not cover it. Its position and the rounded region are recomputed on every resize because
        // both depend on the current size.
        ChannelResizeGrip = CreateResizeGrip();
        ChannelWindow.Controls.Add(ChannelResizeGrip);
        ChannelResizeGrip.BringToFront();
        PositionResizeGrip(ChannelWindow, ChannelResizeGrip);
        ChannelWindow.SizeChanged += (_, _) =>
        {
            PositionResizeGrip(ChannelWindow, ChannelResizeGrip);
            ApplyRoundedRegion(ChannelWindow, 3);
        };
        ApplyRoundedRegion(ChannelWindow, 3);

        // The label fills most of the caption and would otherwise take the mouse events, so
        // dragging is wired on both the panel and the label.
        titlePanel.MouseDown += NativeChannelTitle_MouseDown;
        titlePanel.MouseMove += NativeChannelTitle_MouseMove;
        titlePanel.MouseUp += NativeChannelTitle_MouseUp;
        ChildTitle.MouseDown += NativeChannelTitle_MouseDown;
        ChildTitle.MouseMove += NativeChannelTitle_MouseMove;
        ChildTitle.MouseUp += NativeChannelTitle_MouseUp;
        ChildTitle.DoubleClick += (_, _) =>
        {
            ActivateUnderlyingTarget();
            ToggleChannelMax();
        };
        titlePanel.DoubleClick += (_, _) =>
        {
            ActivateUnderlyingTarget();
            ToggleChannelMax();
        };
        ChannelResizeGrip.MouseDown += NativeChannelResize_MouseDown;
        ChannelResizeGrip.MouseMove += NativeChannelResize_MouseMove;
        // Releasing the grip clears _channelDragging. The grip's MouseDown and MouseMove use their
        // own handlers, separate from the caption drag.
        ChannelResizeGrip.MouseUp += (_, _) => _channelDragging = false;
    }

    /// <summary>
    /// Same construction as the channel window, but 520 by 330 at (58, 30), hidden, with an empty
    /// title. It has no body table, so the transcript sits directly in the middle layout row.
    /// </summary>
    private void CreateNativePrivateWindow(Font titleFont)
    {
        PrivateWindow = CreateMdiFrame(new Size(520, 330), new Point(58, 30));
        PrivateWindow.Visible = false;
        NativeWorkspace.Controls.Add(PrivateWindow);

        var layout = CreateMdiLayout();
        PrivateWindow.Controls.Add(layout);

        var titlePanel = CreateMdiTitlePanel();
        layout.Controls.Add(titlePanel, 0, 0);
        var titleLayout = CreateMdiTitleLayout();
        titlePanel.Controls.Add(titleLayout);
        var icon = CreateMdiTitleIcon();
        titleLayout.Controls.Add(icon, 0, 0);
        PrivateTitle = CreateMdiTitleLabel(string.Empty, titleFont);
        titleLayout.Controls.Add(PrivateTitle, 1, 0);
        titleLayout.Controls.Add(CreateTitleButtonStrip(titlePanel, MinimizePrivate, TogglePrivateMax, ClosePrivate), 2, 0);

        PrivateChatBox = CreateNativeTranscript();
        layout.Controls.Add(PrivateChatBox, 0, 1);

        var inputHost = new WinFormsPanel
        {
            Dock = DockStyle.Fill,
            BackColor = C(127, 157, 185),
            Padding = new Padding(0, 1, 0, 0),
            Margin = WinFormsPadding.Empty
        };
        PrivateInputBox = CreateNativeInput();
        inputHost.Controls.Add(PrivateInputBox);
        layout.Controls.Add(inputHost, 0, 2);

        PrivateResizeGrip = CreateResizeGrip();
        PrivateWindow.Controls.Add(PrivateResizeGrip);
        PrivateResizeGrip.BringToFront();
        PositionResizeGrip(PrivateWindow, PrivateResizeGrip);
        PrivateWindow.SizeChanged += (_, _) =>
        {
            PositionResizeGrip(PrivateWindow, PrivateResizeGrip);
            ApplyRoundedRegion(PrivateWindow, 3);
        };
        ApplyRoundedRegion(PrivateWindow, 3);

        titlePanel.MouseDown += NativePrivateTitle_MouseDown;
        titlePanel.MouseMove += NativePrivateTitle_MouseMove;
        titlePanel.MouseUp += NativePrivateTitle_MouseUp;
        PrivateTitle.MouseDown += NativePrivateTitle_MouseDown;
        PrivateTitle.MouseMove += NativePrivateTitle_MouseMove;
        PrivateTitle.MouseUp += NativePrivateTitle_MouseUp;
        // A double-click first activates the visible private target and then toggles maximize, in
        // the same order as the channel window.
        PrivateTitle.DoubleClick += (_, _) =>
        {
            ActivateVisiblePrivateTarget();
            TogglePrivateMax();
        };
        titlePanel.DoubleClick += (_, _) =>
        {
            ActivateVisiblePrivateTarget();
            TogglePrivateMax();
        };
        PrivateResizeGrip.MouseDown += NativePrivateResize_MouseDown;
        PrivateResizeGrip.MouseMove += NativePrivateResize_MouseMove;
        // Releasing the grip clears _privateDragging, mirroring the channel window.
        PrivateResizeGrip.MouseUp += (_, _) => _privateDragging = false;
    }

    private static WinFormsPanel CreateMdiFrame(Size size, Point location)
    {
        // The 2-pixel padding keeps the docked layout inside the 1-pixel inset border drawn by
        // PaintMdiFrameBorder. The frame's Tag is separate from the caption panel's Tag, and each
        // drives its own painter.
        var frame = new WinFormsPanel
        {
            Size = size,
            Location = location,
            BackColor = C(141, 169, 197),
            Padding = new Padding(2),
            BorderStyle = BorderStyle.None,
            Tag = "Inactive"
        };
        // A resize invalidates the whole frame because the rounded border path depends on the full
        // size.
        frame.Paint += (_, e) => PaintMdiFrameBorder(frame, e.Graphics);
        frame.SizeChanged += (_, _) => frame.Invalidate();
        return frame;
    }

    private FlowLayoutPanel CreateTitleButtonStrip(WinFormsPanel titlePanel, Action minimize, Action maximize, Action close)
    {
        // WrapContents is false so the three buttons stay on one line, in the order min, max,
        // close, even when the column is narrow.
        var strip = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = WinFormsPadding.Empty,
            Padding = WinFormsPadding.Empty,
            BackColor = Color.Transparent
        };
        strip.Controls.Add(CreateNativeTitleButton("min", titlePanel, minimize, false));
        strip.Controls.Add(CreateNativeTitleButton("max", titlePanel, maximize, false));
        strip.Controls.Add(CreateNativeTitleButton("close", titlePanel, close, true));
        return strip;
    }

    private WinFormsButton CreateNativeTitleButton(string kind, WinFormsPanel titlePanel, Action action, bool isClose)
    {
        // One tag object is shared by the button and all its closures, so the Hot and Pressed
        // flags set here are the ones ApplyNativeCaptionButtonStyle reads.
        var tag = new MdiCaptionButtonTag { Kind = kind, TitlePanel = titlePanel };
        var button = new WinFormsButton
        {
            Size = new Size(24, 22),
            Text = string.Empty,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            TabStop = false,
            Margin = isClose ? new Padding(1, 2, 3, 2) : new Padding(1, 2, 1, 2),
            Padding = WinFormsPadding.Empty,
            Tag = tag,
            Cursor = Cursors.Default
        };
        button.FlatAppearance.BorderSize = 0;
        button.Paint += (_, e) => PaintNativeCaptionButton(button, e.Graphics);
        button.MouseEnter += (_, _) =>
        {
            tag.Hot = true;
            ApplyNativeCaptionButtonStyle(button);
        };
        // Leaving also clears Pressed, so dragging off a held button drops the pressed look at
        // once instead of waiting for MouseUp.
        button.MouseLeave += (_, _) =>
        {
            tag.Hot = false;
            tag.Pressed = false;
            ApplyNativeCaptionButtonStyle(button);
        };
        button.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                tag.Pressed = true;
                ApplyNativeCaptionButtonStyle(button);
            }
        };
        button.MouseUp += (_, _) =>
        {
            tag.Pressed = false;
            ApplyNativeCaptionButtonStyle(button);
        };
        // The action runs on Click, which WinForms raises only when the release happens over the
        // button.
        button.Click += (_, _) => action();
        button.SizeChanged += (_, _) => ApplyRoundedRegion(button, 3);
        ApplyRoundedRegion(button, 3);
        ApplyNativeCaptionButtonStyle(button);
        return button;
    }

    private static void ApplyNativeCaptionButtonStyle(WinFormsButton b)
    {
        // The state order is Pressed, then Hot, then normal, within four palettes: active or
        // inactive caption, crossed with close or other button. For example, hovering the close
        // button on an inactive caption picks its middle shade. Invalidate makes the custom Paint
        // handler redraw with the new background.
        if (b.Tag is not MdiCaptionButtonTag tag) return;
        bool active = string.Equals(tag.TitlePanel.Tag as string, "Active", StringComparison.Ordinal);
        bool close = tag.Kind == "close";
        var bg = active
            ? close
                ? tag.Pressed ? C(201, 71, 41) : tag.Hot ? C(240, 106, 72) : C(232, 90, 54)
                : tag.Pressed ? C(23, 106, 209) : tag.Hot ? C(71, 153, 255) : C(47, 139, 255)
            : close
                ? tag.Pressed ? C(146, 92, 80) : tag.Hot ? C(190, 126, 108) : C(168, 111, 97)
                : tag.Pressed ? C(105, 128, 151) : tag.Hot ? C(156, 181, 205) : C(133, 158, 183);
        b.BackColor = bg;
        b.Invalidate();
    }
}
