/*
 * Builds the pieces shared by the in-window child frames: a read-only transcript with its own
 * Copy/Select All menu, a borderless single-line input, a three-row frame layout, and a caption
 * with a gradient background, icon and title. The frame border and caption painters choose their
 * colors from the painted control's Tag: only the exact string "Active" gives the active look, and
 * any other value, including null, gives the inactive one. Callers compose these helpers and add
 * the rows, handlers and caption buttons themselves.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WinFormsPadding = System.Windows.Forms.Padding;

namespace dIRC;

public partial class MainWindow
{
    /// <summary>
    /// HideSelection is false so a selection stays visible after focus moves to the input box, and
    /// TabStop is false so Tab skips the transcript. Every transcript goes through
    /// ConfigureUniversalReadOnlyTextSurface, so all of them get the same caret and menu wiring.
    /// </summary>
    private static RichTextBox CreateNativeTranscript()
    {
        var box = new RichTextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Color.Black,
            ReadOnly = true,
            DetectUrls = false,
            WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            HideSelection = false,
            AutoWordSelection = false,
            TabStop = false,
            Margin = WinFormsPadding.Empty
        };
        ConfigureUniversalReadOnlyTextSurface(box);
        return box;
    }

    private static void ConfigureUniversalReadOnlyTextSurface(RichTextBox box)
    {
        // Each box gets its own controller, and every handler and menu item below is bound to that
        // one instance, so their state is per box.
        var controller = new ChatBoxCaretController();
        controller.box = box;
        box.GotFocus += controller.OnGotFocus;
        box.MouseDown += controller.OnMouseDown;
        box.MouseMove += controller.OnMouseMove;
        box.MouseUp += controller.OnMouseUp;
        box.KeyDown += controller.OnKeyDown;
        box.KeyUp += controller.OnKeyUp;
        box.SelectionChanged += controller.OnSelectionChanged;

        var menu = new ContextMenuStrip();
        // The Copy item is kept on the controller so that UpdateCopyEnabled, run on the menu's
        // Opening event before it is shown, can set it from the current selection.
        controller.copy = new ToolStripMenuItem("Copy");
        controller.copy.Click += controller.CopySelection;
        var selectAll = new ToolStripMenuItem("Select All");
        selectAll.Click += controller.SelectAllText;
        menu.Items.Add(controller.copy);
        menu.Items.Add(selectAll);
        menu.Opening += controller.UpdateCopyEnabled;
        box.ContextMenuStrip = menu;
    }

    private static TextBox CreateNativeInput()
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Color.Black,
            Multiline = false,
            AutoSize = false,
            Margin = WinFormsPadding.Empty
        };
    }

    private static void PaintMdiFrameBorder(Control control, Graphics g)
    {
        // Below 3 pixels the corner arcs would overlap into a degenerate path, so nothing is
        // drawn.
        if (control.ClientSize.Width < 3 || control.ClientSize.Height < 3) return;
        bool active = string.Equals(control.Tag as string, "Active", StringComparison.Ordinal);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(active ? C(0, 60, 157) : C(110, 137, 163), 1f)
        {
            Alignment = PenAlignment.Inset
        };
        int radius = 6;
        // The last pixel is Width - 1, so the right and bottom arcs land on the visible edge; for
        // a width of 100, w is 99 and the right arcs start at x = 93.
        int w = control.ClientSize.Width - 1;
        int h = control.ClientSize.Height - 1;
        using var path = new GraphicsPath();
        path.AddArc(0, 0, radius, radius, 180, 90);
        // Math.Max clamps the arc origin at 0 so a frame narrower than the radius never gets a
        // negative coordinate. GraphicsPath joins consecutive arcs with straight lines, and
        // CloseFigure adds the final left edge.
        path.AddArc(Math.Max(0, w - radius), 0, radius, radius, 270, 90);
        path.AddArc(Math.Max(0, w - radius), Math.Max(0, h - radius), radius, radius, 0, 90);
        path.AddArc(0, Math.Max(0, h - radius), radius, radius, 90, 90);
        path.CloseFigure();
        g.DrawPath(pen, path);
    }

    private static TableLayoutPanel CreateMdiLayout()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            ColumnCount = 1,
            RowCount = 3,
            Margin = WinFormsPadding.Empty,
            Padding = WinFormsPadding.Empty
        };
        // The caption and input rows have fixed heights and the body takes the rest: a 460-pixel
        // frame with 2-pixel padding leaves 456, so the body gets 456 - 28 - 27 = 401.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        return layout;
    }

    private static Panel CreateMdiTitlePanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = C(109, 137, 165),
            Margin = WinFormsPadding.Empty,
            Tag = "Inactive"
        };
        // The gradient is stretched across the full width, so a resize invalidates the whole panel
        // rather than only the newly exposed strip.
        panel.Paint += (_, e) => PaintMdiCaption(panel, e.Graphics);
        panel.SizeChanged += (_, _) => panel.Invalidate();
        return panel;
    }

    private static void PaintMdiCaption(Control control, Graphics g)
    {
        if (control.ClientSize.Width < 2 || control.ClientSize.Height < 2) return;
        bool active = string.Equals(control.Tag as string, "Active", StringComparison.Ordinal);
        var rect = new Rectangle(0, 0, control.ClientSize.Width, control.ClientSize.Height);
        // The two Black end colors are placeholders required by the constructor;
        // InterpolationColors replaces them with four stops. The Colors and Positions arrays must
        // be the same length and run from 0 to 1, or GDI+ rejects the blend.
        using var captionBrush = new LinearGradientBrush(rect, Color.Black, Color.Black, LinearGradientMode.Horizontal)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = active
                    ? new[] { C(59, 156, 255), C(10, 106, 240), C(0, 84, 227), C(6, 59, 174) }
                    : new[] { C(174, 196, 218), C(139, 167, 194), C(113, 143, 172), C(91, 117, 143) },
                Positions = new[] { 0f, 0.12f, 0.58f, 1f }
            }
        };
        g.FillRectangle(captionBrush, rect);
    }

    private static TableLayoutPanel CreateMdiTitleLayout()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 3,
            RowCount = 1,
            Margin = WinFormsPadding.Empty,
            Padding = WinFormsPadding.Empty
        };
        // The 80-pixel column fits the three caption buttons: 24 + 1 + 1, 24 + 1 + 1 and the close
        // button's 24 + 1 + 3 give 26 + 26 + 28 = 80. The transparent background lets the caption
        // gradient show through.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        return layout;
    }

    private static PictureBox CreateMdiTitleIcon()
    {
        // The icon comes from the running executable if one can be extracted, then from a WPF
        // application resource, then from the stock application icon. Any exception on the way
        // also falls back to the stock icon.
        Image icon;
        try
        {
            using var extracted = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty);
            if (extracted != null) icon = extracted.ToBitmap();
            else
            {
                var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/dirc-logo.png", UriKind.Absolute));
                if (stream != null)
                {
                    using var source = stream.Stream;
                    // A Bitmap read from a stream needs that stream for its whole life, so it is
                    // copied into a new Bitmap; the copy lets both the stream and the first bitmap
                    // be disposed here.
                    using var bitmap = new Bitmap(source);
                    icon = new Bitmap(bitmap);
                }
                else icon = SystemIcons.Application.ToBitmap();
            }
        }
        catch
        {
            icon = SystemIcons.Application.ToBitmap();
        }

        // Zoom scales the icon to the 20-pixel column while keeping its aspect ratio.
        return new PictureBox
        {
            Dock = DockStyle.Fill,
            Image = icon,
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(2, 4, 0, 4),
            BackColor = Color.Transparent,
            TabStop = false
        };
    }

    private static Label CreateMdiTitleLabel(string text, Font titleFont)
    {
        // AutoEllipsis trims a title that is too long for the middle caption column instead of
        // wrapping it.
        return new Label
        {
            Dock = DockStyle.Fill,
            Text = text,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = titleFont,
            TextAlign = ContentAlignment.MiddleCenter,
            Padding = WinFormsPadding.Empty,
            Margin = WinFormsPadding.Empty,
            AutoEllipsis = true
        };
    }
}
