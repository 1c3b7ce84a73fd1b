using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace dIRC;

/// <summary>
/// The controls and window state of one chat window (Status, a channel or a private
/// conversation) inside the workspace.
/// </summary>
internal sealed class MdiTargetWindow
{
    public required string Target { get; set; }
    public required Panel Frame { get; set; }
    public required Panel TitlePanel { get; set; }
    public required Label Title { get; set; }
    public required RichTextBox Chat { get; set; }
    public required TextBox Input { get; set; }
    // Only channel windows have a nick list.
    public ListBox? NickList { get; set; }
    public required Control ResizeGrip { get; set; }
    public required Panel BorderTop { get; set; }
    public required Panel BorderRight { get; set; }
    public required Panel BorderBottom { get; set; }
    public required Panel BorderLeft { get; set; }
    public FlowLayoutPanel? CaptionButtons { get; set; }
    public bool Maximized { get; set; }
    public bool Dragging { get; set; }
    public Rectangle RestoreBounds { get; set; }
    public Point DragStart { get; set; }
    public Point DragOrigin { get; set; }
}

/// <summary>
/// The Tag of a caption button: its kind ("min", "max" or "close"), the caption it belongs to and
/// its hover and press state.
/// </summary>
internal sealed class MdiCaptionButtonTag
{
    public required string Kind { get; set; }
    public required Panel TitlePanel { get; set; }
    public bool Hot { get; set; }
    public bool Pressed { get; set; }
}

/// <summary>
/// The Win32 POINT of EM_GETSCROLLPOS and EM_SETSCROLLPOS.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePoint
{
    public int X;
    public int Y;
}
