using System.ComponentModel;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ObnoTra.Views;

/// <summary>
/// Custom, skinnable modal that replaces WPF's MessageBox.Show.
/// </summary>
public partial class GalnozoMessageWindow : Window
{
    public MessageBoxResult Result { get; private set; }

    readonly MessageBoxResult _defaultResult;
    readonly MessageBoxResult? _dismissResult;
    bool _completed;
    bool _forceClose;
    readonly string[] _labels;
    readonly string? _iconName;

    public GalnozoMessageWindow(
        string text,
        string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        InitializeComponent();

        if (Services.L10n.IsRightToLeft)
            FlowDirection = FlowDirection.RightToLeft;

        Title = caption;
        MessageText.Text = text;
        // The text is capped at 60% of the work-area height so a long message scrolls inside the
        // window, which is itself capped at 85%. On a 1000-pixel work area, that is 600 and 850.
        MessageText.MaxHeight = SystemParameters.WorkArea.Height * 0.6;

        MaxHeight = SystemParameters.WorkArea.Height * 0.85;
        // The window is 560 wide at most, or the full work-area width when the screen is narrower.
        MaxWidth = Math.Min(560.0, SystemParameters.WorkArea.Width);

        AutomationProperties.SetName(this, caption);
        AutomationProperties.SetIsDialog(this, true);
        var kind = GalnozoMessageModel.IconName(icon);
        _iconName = kind is null ? null : Services.L10n.T(kind);
        // Screen readers name the message by its icon kind, then by the caption, and fall back to
        // a fixed name when the caption is empty.
        AutomationProperties.SetName(
            MessageText, _iconName ?? (caption.Length > 0 ? caption : "obnoTra"));

        _defaultResult = GalnozoMessageModel.Default(buttons, defaultResult);
        _dismissResult = GalnozoMessageModel.Dismiss(buttons);
        // This stays the result when the window closes without a button being pressed.
        Result = GalnozoMessageModel.Unanswered(buttons);

        var set = GalnozoMessageModel.Buttons(buttons);
        _labels = [.. set.Select(r => Services.L10n.T(GalnozoMessageModel.Label(r)))];

        Button? defaultButton = null;

        for (int i = 0; i < set.Length; i++)
        {
            var r = set[i];
            var access = new AccessText
                { Text = GalnozoMessageModel.AccessLabel(_labels[i], GalnozoMessageModel.HasAccessKey(r)) };

            // The inner TextBlock gets the plain label. The check skips this when the AccessText
            // has no visual child.
            if (VisualTreeHelper.GetChildrenCount(access) > 0 &&
                VisualTreeHelper.GetChild(access, 0) is TextBlock tb)
                AutomationProperties.SetName(tb, _labels[i]);

            var button = new MessageButton
            {
                Content = access,
                TabIndex = i + 1,
                MinWidth = 80,
                Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0),
                IsDefault = r == _defaultResult,
                IsCancel = r == MessageBoxResult.Cancel,
            };
            // A resource reference, so a theme switch restyles the button.
            button.SetResourceReference(
                StyleProperty, r == _defaultResult ? "PrimaryButton" : "SecondaryButton");
            AutomationProperties.SetName(button, _labels[i]);
            // r is declared inside the loop body, so each handler captures its own answer rather
            // than the last one.
            button.Click += (_, _) => Complete(r);
            ButtonPanel.Children.Add(button);

            if (button.IsDefault)
                defaultButton = button;
        }

        SetIcon(icon);

        Loaded += (_, _) =>
        {
            // Focus is given only after loading, because before that the button cannot take it.
            defaultButton?.Focus();
            Announce();
            PlaySound();
        };

        // The system menu needs the native window handle, which exists only from SourceInitialized
        // on.
        if (_dismissResult is null)
            SourceInitialized += (_, _) => DisableCloseButton();
    }

    // A button set with no dismissal answer gets its close button disabled.
    // WPF gives no other handle on the system menu.
    private void DisableCloseButton()
    {
        // These are the Win32 values SC_CLOSE, MF_BYCOMMAND and MF_GRAYED. The item is found by
        // its command ID, not its position.
        const uint ScClose = 0xF060;
        const uint MfByCommand = 0x00000000;
        const uint MfGrayed = 0x00000001;

        var menu = GetSystemMenu(new WindowInteropHelper(this).Handle, false);
        if (menu != IntPtr.Zero)
            EnableMenuItem(menu, ScClose, MfByCommand | MfGrayed);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // A hidden window or an application shutdown is never blocked.
        if (_dismissResult is null && !_completed && !_forceClose
            && IsVisible && !Dispatcher.HasShutdownStarted)
        {
            // The button is disabled, but the window remains closable through
            // Alt+F4 and the taskbar, so an unanswered close is refused.
            e.Cancel = true;
        }
    }

    // A single seam, so a test does not sound the console bell.
    internal static Action<SystemSound>? SoundPlayer = null;

    SystemSound? _sound;

    private void PlaySound()
    {
        if (_sound is null)
            return;

        // The local copy keeps the null check and the call on the same delegate.
        var play = SoundPlayer;
        if (play is not null)
            play(_sound);
        else
            _sound.Play();
    }

    private void SetIcon(MessageBoxImage icon)
    {
        _sound = GalnozoMessageModel.Sound(icon);

        string geometry;
        string brush;

        switch (icon)
        {
            case MessageBoxImage.Question:
                geometry = "M 9,9 C 9,3 20,3 20,9 C 20,13 14,12 14,17 M 14,21 L 14,22";
                brush = "InfoBrush";
                break;
            case MessageBoxImage.Warning:
                // The triangle is its own outline, so the circle is hidden.
                IconCircle.Visibility = Visibility.Collapsed;
                geometry = "M 14,2 L 27,25 L 1,25 Z M 14,10 L 14,17 M 14,21 L 14,22";
                brush = "WarningBrush";
                break;
            case MessageBoxImage.Error:
                geometry = "M 9,9 L 19,19 M 19,9 L 9,19";
                brush = "DangerBrush";
                break;
            case MessageBoxImage.Information:
                geometry = "M 14,7 L 14,8 M 12,12 L 14,12 L 14,21 M 11,21 L 17,21";
                brush = "InfoBrush";
                break;
            default:
                // Returning early leaves the geometry unparsed and the whole icon collapsed.
                MessageIcon.Visibility = Visibility.Collapsed;
                return;
        }

        IconPath.Data = Geometry.Parse(geometry);
        // The ellipse binds to this stroke, so circle and mark share the themed colour.
        IconPath.SetResourceReference(Shape.StrokeProperty, brush);
    }

    /// <summary>The announcement raised when the window is shown.</summary>
    internal string? Announcement { get; private set; }

    internal string? IconName => _iconName;

    internal string AnnouncementText =>
        _iconName is null ? MessageText.Text : $"{_iconName}: {MessageText.Text}";

    private void Announce()
    {
        Announcement = AnnouncementText;
        var peer = UIElementAutomationPeer.CreatePeerForElement(MessageText);
        // ImportantMostRecent lets this replace pending notifications with the same activity ID.
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.ImportantMostRecent,
            Announcement, "GalnozoMessage");
    }

    private void Complete(MessageBoxResult result)
    {
        Result = result;
        // The flag is set before Close, so OnClosing lets this close through.
        _completed = true;
        Close();
    }

    /// <summary>Closes the window without counting as an unanswered dismissal.</summary>
    internal void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>True if the window was closed by a path the reader took.</summary>
    internal bool Answered => _completed;

    [DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [DllImport("user32.dll")]
    private static extern int EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

    // The text of the message, the caption and the labelled buttons.
    internal string CopyText =>
        GalnozoMessageModel.ClipboardText(Title, MessageText.Text, _labels);

    // What goes on the clipboard: a selection in the focused message text,
    // otherwise the whole message with its caption and buttons.
    internal string ClipboardPayload =>
        MessageText.IsKeyboardFocused && MessageText.SelectionLength > 0
            ? MessageText.SelectedText : CopyText;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+C copies the whole message and the buttons - or the selection,
        // when there is one.
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            try
            {
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(ClipboardPayload, true);
            }
            catch (ExternalException) { }

            // The key is marked handled even after a failure, so the TextBox does not run its own
            // copy.
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape is consumed even without a dismissal answer, so it never closes such a
            // window.
            e.Handled = true;
            if (_dismissResult is { } dismiss)
                Complete(dismiss);
        }
        else if (e.Key == Key.Enter && !FocusOnButton())
        {
            // Enter takes the default answer, but is left to a focused
            // button so that it activates that button instead.
            e.Handled = true;
            Complete(_defaultResult);
        }
    }

    /// <summary>
    /// This counts only buttons inside this window.
    /// </summary>
    private bool FocusOnButton() =>
        Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase b &&
        IsAncestorOf(b);

    /// <summary>A button whose automation peer reports the access key of its label.</summary>
    private sealed class MessageButton : Button
    {
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
            new Peer(this);

        // Reads the access key from the AccessText the button was built from.
        private sealed class Peer : System.Windows.Automation.Peers.ButtonAutomationPeer
        {
            private readonly MessageButton _owner;

            public Peer(MessageButton owner) : base(owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// A null character means the label has no access key, reported as an empty string.
            /// </summary>
            protected override string GetAccessKeyCore() =>
                (_owner.Content as AccessText)?.AccessKey is char key and not '\0'
                    ? key.ToString() : "";
        }
    }
}
