using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsLabel = System.Windows.Forms.Label;
using WinFormsListBox = System.Windows.Forms.ListBox;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsRichTextBox = System.Windows.Forms.RichTextBox;
using WinFormsTextBox = System.Windows.Forms.TextBox;

namespace dIRC;

public partial class MainWindow
{
    private readonly AppSettings _settings = AppSettings.Load();

    private string _activeTarget = "Status";
    private string _lastNonQueryTarget = "Status";
    private string _currentNick;
    private string _networkName = "Branebex";
    // The usual prefix modes and their symbols, until the server's 005 PREFIX says otherwise.
    private string _nickPrefixModes = "qaohv";
    private string _nickPrefixSymbols = "~&@%+";

    // Targets are IRC names, so every target-keyed collection ignores case.
    private readonly Dictionary<string, List<ChatLine>> _buffers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MdiTargetWindow> _mdiWindows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Button> _switchButtons = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SortedSet<string>> _channelUsers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _topics = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _inputHistory = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _inputHistoryIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _joinedChannels = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _unreadTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _closingChannelTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _keepOpenAfterPart = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _minimizeOnJoinChannels = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _pendingRejoinChannels = new();

    private TcpClient? _tcp;
    private Stream? _netStream;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private CancellationTokenSource? _cts;
    private readonly object _sendLock = new();
    private bool _connected;
    private bool _registeredSession;
    private bool _manualDisconnect;
    private bool _reconnecting;
    private bool _triedAlternateNick;
    private string? _requestedNick;
    private bool _requestedNamesX;
    private bool _requestedUhNames;
    private string? _loggedInAccount;
    private bool _isServerRootAdmin;

    private string? _lastPrivateSender;
    private string? _visiblePrivateTarget;

    private string _mentionCompletionTarget = "";
    private string _mentionCompletionSeed = "";
    private int _mentionCompletionTokenStart = -1;
    private string _mentionCompletionLastText = "";
    private List<string> _mentionCompletionMatches = new();
    private int _mentionCompletionIndex = -1;

    private ListView? _channelListView;
    private bool _isCustomMaximized;
    private Rect _restoreBounds;

    // The older single-window fields, pointed at the active window's controls by SyncLegacyAliases.
    private WinFormsPanel ChannelWindow = null!;
    private WinFormsPanel PrivateWindow = null!;
    private WinFormsLabel ChildTitle = null!;
    private WinFormsLabel PrivateTitle = null!;
    private WinFormsRichTextBox ChatBox = null!;
    private WinFormsRichTextBox PrivateChatBox = null!;
    private WinFormsTextBox InputBox = null!;
    private WinFormsTextBox PrivateInputBox = null!;
    private WinFormsListBox NickList = null!;
    private WinFormsControl ChannelResizeGrip = null!;
    private WinFormsControl PrivateResizeGrip = null!;
    private bool _channelDragging;
    private System.Drawing.Point _channelDragStart;
    private System.Drawing.Point _channelDragOrigin;
    private System.Drawing.Rectangle _channelRestoreBounds;
    private bool _channelMaximized;
    private bool _privateDragging;

    public MainWindow()
    {
        InitializeComponent();
        _currentNick = _settings.Nick;
        ApplySettingsToUi();
        // Status has its own button in the XAML. It is the first key, so it stays the leftmost.
        _switchButtons["Status"] = StatusSwitchButton;
        StatusSwitchButton.MouseRightButtonUp += (_, _) => ShowTargetContextMenu("Status", StatusSwitchButton);
        SwitchTarget("Status");
        Closing += (_, _) =>
        {
            // Saved as the normal bounds, so a maximized or minimized window restores to them.
            var bounds = _isCustomMaximized ? _restoreBounds : RestoreBounds;
            _settings.WindowLeft = bounds.Left;
            _settings.WindowTop = bounds.Top;
            _settings.WindowWidth = bounds.Width;
            _settings.WindowHeight = bounds.Height;
            SaveSettings();
        };
    }

    private void SaveSettings() => _settings.Save();

    /// <summary>
    /// Ends the link and the session's server state. Channel windows stay open, so a reconnect
    /// can rejoin them. Safe when already disconnected.
    /// </summary>
    private void DisconnectInternal()
    {
        // Cancelled first, so the read loop knows this side ended the link.
        _cts?.Cancel();
        // Disposing the writer flushes it, which fails on a broken link; the rest still closes.
        foreach (var part in new IDisposable?[] { _writer, _reader, _netStream, _tcp })
        {
            try { part?.Dispose(); } catch (IOException) { }
        }
        _cts = null;
        _writer = null;
        _reader = null;
        _netStream = null;
        _tcp = null;

        _connected = false;
        _registeredSession = false;
        // Operator status lasts one connection.
        _isServerRootAdmin = false;
        StatusRight.Text = "";
        _joinedChannels.Clear();
        _channelUsers.Clear();
        RefreshNickList();
        StatusText.Text = "Disconnected";
    }
}
