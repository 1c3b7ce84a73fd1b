using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DrawingFontStyle = System.Drawing.FontStyle;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace dIRC;

public partial class MainWindow
{
    private const int WM_SETREDRAW = 0x000B;
    private const int WM_VSCROLL = 0x0115;
    private const int EM_SETMARGINS = 0x00D3;
    private const int EM_GETSCROLLPOS = 0x04DD;
    private const int EM_SETSCROLLPOS = 0x04DE;
    private const int EC_LEFTMARGIN = 0x0001;
    private const int EC_RIGHTMARGIN = 0x0002;

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr wParam, ref NativePoint lParam);

    private static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);

    /// <summary>
    /// The palette of NativeMircColor as WPF brushes, for colour codes 0 to 15.
    /// </summary>
    private static readonly MediaBrush[] MircColors = Enumerable.Range(0, 16)
        .Select(code =>
        {
            var color = NativeMircColor(code);
            MediaBrush brush = new MediaSolidColorBrush(MediaColor.FromRgb(color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        })
        .ToArray();

    private void ApplyClassicHfont(Control control)
    {
        control.Font = new Font("Tahoma", _settings.ChatFontSize, _settings.ChatFontBold ? DrawingFontStyle.Bold : DrawingFontStyle.Regular, GraphicsUnit.Point);
    }

    private static void ApplyNativeInputMargins(TextBox input)
    {
        // EM_SETMARGINS needs the edit control, so a box without a handle gets its margins once
        // the handle is made.
        void Apply() => SendMessageW(input.Handle, EM_SETMARGINS, new IntPtr(EC_LEFTMARGIN | EC_RIGHTMARGIN), new IntPtr((3 << 16) | 3));
        if (input.IsHandleCreated) Apply();
        else input.HandleCreated += (_, _) => Apply();
    }

    /// <summary>
    /// With selection true the colours and style are set at the insertion point, so the next
    /// AppendText takes them; with false they become the box's defaults.
    /// </summary>
    private static void SetNativeRichEditFormat(RichTextBox box, Color fg, Color bg, bool bold, bool italic, bool underline, bool selection)
    {
        var style = (bold ? DrawingFontStyle.Bold : DrawingFontStyle.Regular)
            | (italic ? DrawingFontStyle.Italic : DrawingFontStyle.Regular)
            | (underline ? DrawingFontStyle.Underline : DrawingFontStyle.Regular);
        if (selection)
        {
            box.SelectionColor = fg;
            box.SelectionBackColor = bg;
            // The rich edit copies the font into its character format, so it is not kept.
            using var font = new Font(box.Font, style);
            box.SelectionFont = font;
        }
        else
        {
            box.ForeColor = fg;
            box.BackColor = bg;
            if (box.Font.Style != style) box.Font = new Font(box.Font, style);
        }
    }
}
