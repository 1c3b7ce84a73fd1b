using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace dIRC;

/// <summary>
/// Keeps the caret of a read-only transcript hidden and serves its Copy and Select All menu.
/// </summary>
internal sealed class ChatBoxCaretController
{
    public RichTextBox box = null!;
    public ToolStripMenuItem copy = null!;

    [DllImport("user32.dll")]
    private static extern bool HideCaret(IntPtr hWnd);

    // The rich edit shows its caret again on focus, clicks, keys and selection changes, so every
    // one of them hides it again.
    private void Hide()
    {
        if (box.IsHandleCreated) HideCaret(box.Handle);
    }

    public void OnSelectionChanged(object? sender, EventArgs e) => Hide();
    public void OnGotFocus(object? sender, EventArgs e) => Hide();
    public void OnMouseUp(object? sender, MouseEventArgs e) => Hide();
    public void OnMouseDown(object? sender, MouseEventArgs e) => Hide();
    public void OnMouseMove(object? sender, MouseEventArgs e) => Hide();
    public void OnKeyDown(object? sender, KeyEventArgs e) => Hide();
    public void OnKeyUp(object? sender, KeyEventArgs e) => Hide();

    public void CopySelection(object? sender, EventArgs e)
    {
        if (box.SelectionLength > 0) box.Copy();
    }

    public void SelectAllText(object? sender, EventArgs e) => box.SelectAll();

    public void UpdateCopyEnabled(object? sender, CancelEventArgs e) => copy.Enabled = box.SelectionLength > 0;
}
