/*
 * Shows a notification-area icon that mirrors the watcher's threat state and sends mouse actions
 * on it to the notch window. The constructor creates a hidden message window, renders three
 * colored shield icons and then registers the icon, in that order, because the registration data
 * needs both the window handle and the green icon handle. State changes swap the icon and tooltip
 * through modify calls. The window procedure re-adds the icon when the shell announces
 * TaskbarCreated and dispatches clicks. Dispose undoes each step: it unhooks the event, deletes
 * the icon, destroys the icon handles and closes the message window.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShoulderSurfingApp.Commercial;

namespace App.Calibration;

/// <summary>
/// Native Win32 tray icon (<see cref="Shell_NotifyIcon"/>) for <b>ShoulderSurfing</b>.
/// </summary>
public class TrayIconHost : IDisposable
{
    private const string TooltipIdle = "ShoulderSurfing: protection active";
    private const int WmUser = 0x0400;
    /// <summary>
    /// Private message id that the shell posts to the hidden window for mouse activity on this
    /// icon; WndProc matches it.
    /// </summary>
    private const int WmAppTrayCallback = WmUser + 102;
    /// <summary>
    /// Flags telling the shell which fields of the data are valid; all three are combined in
    /// InitializeNotifyData.
    /// </summary>
    private const int NifMessage = 0x00000001;
    private const int NifIcon = 0x00000002;
    private const int NifTip = 0x00000004;
    /// <summary>
    /// Command codes passed as the first argument of Shell_NotifyIcon to add, update or remove the
    /// icon.
    /// </summary>
    private const int NimAdd = 0x00000000;
    private const int NimModify = 0x00000001;
    private const int NimDelete = 0x00000002;
    /// <summary>
    /// Mouse messages the shell delivers in lParam of the callback message.
    /// </summary>
    private const int WmLbuttonup = 0x0202;
    private const int WmLbuttondblclk = 0x0203;
    private const int WmRbuttonup = 0x0205;

    /// <summary>
    /// Sequential layout and fixed inline string sizes set the marshaled size, which is sent as
    /// CbSize so the shell knows which layout it is given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int CbSize;
        public IntPtr WindowHandle;
        public int IconId;
        public int Flags;
        public int CallbackMessage;
        public IntPtr IconHandle;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tooltip;
        public int State;
        public int StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string BalloonText;
        public int TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string BalloonTitle;
        public int InfoFlags;
        public Guid ItemGuid;
        public IntPtr BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int dwMessage, ref NotifyIconData lpData);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private readonly ShieldSettings _settings;
    private readonly CameraCapture _watcher;
    private readonly CommercialDynamicNotchWindow _commercialNotch;
    private HwndSource? _hwndSource;
    /// <summary>
    /// One copy reused for add, modify and delete, so every call names the same icon (window handle
    /// plus id 1002).
    /// </summary>
    private NotifyIconData _notifyData;
    /// <summary>
    /// True only when the most recent add succeeded; it gates state updates and the delete in
    /// Dispose.
    /// </summary>
    private bool _notifyActive;

    private IntPtr _hwnd = IntPtr.Zero;
    /// <summary>Green / idle shield icon.</summary>
    private IntPtr _iconGreen = IntPtr.Zero;
    /// <summary>Amber — dwell mode actively accumulating against the shoulder.</summary>
    private IntPtr _iconAmber = IntPtr.Zero;
    /// <summary>Red — blocking trigger dispatched this session.</summary>
    private IntPtr _iconRed = IntPtr.Zero;
    /// <summary>
    /// Zero if registration failed, and WndProc skips the re-add check in that case.
    /// </summary>
    private uint _taskbarCreatedMessage;

    public TrayIconHost(ShieldSettings settings, CameraCapture watcher, CommercialDynamicNotchWindow commercialNotch)
    {
        _settings = settings;
        _watcher = watcher;
        _commercialNotch = commercialNotch;

        // The window handle and icons must exist before InitializeNotifyData copies them into the
        // notify data.
        EnsureMessageWindow();
        CreateTrayIcons();
        InitializeNotifyData();
        // Subscribed last, so a state change never reaches OnStateChanged before the icon was
        // added.
        _watcher.StateMachine.StateChanged += OnStateChanged;
    }

    // -------------------------------------------------------------------------
    // Message window — receives WM_APP_TRAY_CALLBACK + TaskbarCreated.
    // -------------------------------------------------------------------------

    private void EnsureMessageWindow()
    {
        // A zero-sized window with no style is never shown; it only serves as a message target for
        // the shell.
        var parameters = new HwndSourceParameters("ShoulderSurfing")
        {
            WindowStyle = 0,
            ExtendedWindowStyle = 0x00000080 /* WS_EX_TOOLWINDOW — no taskbar entry */,
            Width = 0,
            Height = 0,
            PositionX = 0,
            PositionY = 0
        };

        _hwndSource = new HwndSource(parameters);
        _hwndSource.AddHook(WndProc);
        _hwnd = _hwndSource.Handle;
        _taskbarCreatedMessage = RegisterWindowMessage("TaskbarCreated");
    }

    private void CreateTrayIcons()
    {
        _iconGreen = CreateDotIcon(Color.FromRgb(34, 197, 94));
        _iconAmber = CreateDotIcon(Color.FromRgb(245, 165, 36));
        _iconRed = CreateDotIcon(Color.FromRgb(244, 80, 94));
    }

    private void InitializeNotifyData()
    {
        _notifyData = new NotifyIconData
        {
            CbSize = Marshal.SizeOf<NotifyIconData>(),
            WindowHandle = _hwnd,
            IconId = 1002,
            Flags = NifMessage | NifIcon | NifTip,
            CallbackMessage = WmAppTrayCallback,
            IconHandle = _iconGreen,
            Tooltip = TooltipIdle
        };

        // Add can fail, for example while the shell is not yet running; the TaskbarCreated path
        // retries later.
        _notifyActive = Shell_NotifyIcon(NimAdd, ref _notifyData);
    }

    private void OnStateChanged(ThreatState state, AttentionTracker snapshot)
    {
        if (!_notifyActive)
        {
            return;
        }

        // These defaults stay in place for any state not matched below.
        IntPtr icon = _iconGreen;
        string tooltip = TooltipIdle;

        switch (state)
        {
            case ThreatState.Safe:
                icon = _iconGreen;
                tooltip = snapshot.IsGracePeriodActive ? "ShoulderSurfing: grace period" : TooltipIdle;
                break;
            case ThreatState.Staring:
                icon = _iconAmber;
                // ActiveDwellSeconds 2.345 renders as "ShoulderSurfing: monitoring (2.3s)".
                tooltip = $"ShoulderSurfing: monitoring ({snapshot.ActiveDwellSeconds:F1}s)";
                break;
            case ThreatState.Confirmed:
                icon = _iconRed;
                tooltip = "ShoulderSurfing: blocking active — double-click tray to show UI";
                break;
        }

        _notifyData.IconHandle = icon;
        // The tooltip buffer holds 128 characters including the terminator, so a 140-character
        // text is cut to 127.
        _notifyData.Tooltip = tooltip.Length >= 128 ? tooltip.Substring(0, 127) : tooltip;
        // The return value is ignored, so a failed modify leaves the previous icon and tooltip
        // showing.
        Shell_NotifyIcon(NimModify, ref _notifyData);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The shell broadcasts this after it restarts, and icons registered earlier are gone, so
        // the same data is added again.
        if (_taskbarCreatedMessage != 0 && msg == _taskbarCreatedMessage)
        {
            // Explorer restarted — re-register icon.
            _notifyActive = Shell_NotifyIcon(NimAdd, ref _notifyData);
            handled = true;
            return IntPtr.Zero;
        }

        if (msg == WmAppTrayCallback)
        {
            // lParam carries the mouse message inside the low word (uCallbackMessage).
            switch (lParam.ToInt32())
            {
                case WmLbuttonup:
                    OnTrayClick();
                    handled = true;
                    break;

                case WmLbuttondblclk:
                    _commercialNotch.ShowPreviewWindow();
                    handled = true;
                    break;

                case WmRbuttonup:
                    ShowTrayContextMenu();
                    handled = true;
                    break;
            }
        }

        // Other messages return with handled left false, so default processing continues.
        return IntPtr.Zero;
    }

    private void OnTrayClick()
    {
        // Invoke runs synchronously on the notch window's dispatcher, which owns that window.
        _commercialNotch.Dispatcher.Invoke(() =>
        {
            // A visible window is only brought forward; a hidden one is shown first.
            if (_commercialNotch.IsVisible)
            {
                _commercialNotch.ActivateWindow();
                return;
            }

            _commercialNotch.Show();
            _commercialNotch.ActivateWindow();
        });
    }

    private void ShowTrayContextMenu()
    {
        // GetCursorPos returns physical pixels; WPF offsets are DIP-based, so the
        // position is scaled by the notch window's DPI before the menu opens.
        GetCursorPos(out CursorPoint pt);

        // Making the owner window foreground before the menu opens follows the usual tray-menu
        // pattern, so the menu can close when the user clicks elsewhere.
        if (_hwnd != IntPtr.Zero)
        {
            SetForegroundWindow(_hwnd);
        }

        _commercialNotch.Dispatcher.Invoke(() =>
        {
            var menu = _commercialNotch.BuildContextMenu(true);
            DpiScale dpi = VisualTreeHelper.GetDpi(_commercialNotch);
            // A zero scale falls back to 1.0 to avoid dividing by zero. At 150% scaling, a cursor
            // at 1500,900 pixels yields offsets of 1000,600 DIPs.
            double scaleX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
            double scaleY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
            menu.HorizontalOffset = pt.X / scaleX;
            menu.VerticalOffset = pt.Y / scaleY;
            menu.IsOpen = true;
        });
    }

    // -------------------------------------------------------------------------
    // Dot icon renderer — 32 × 32 shield with a colored dot.
    // -------------------------------------------------------------------------

    private static IntPtr CreateDotIcon(Color dotColor)
    {
        // Rendered at 96 DPI below, so one DIP equals one pixel on this 32 by 32 canvas.
        int size = 32;
        var drawing = new DrawingVisual();
        using (DrawingContext ctx = drawing.RenderOpen())
        {
            // Outer shield path, outlined in the dot color.
            var geometry = new PathGeometry();
            // Shield outline: a flat top edge from x 4.8 to 27.2, straight sides down to y 18.56,
            // then two curves meeting at the bottom point 16,30.4.
            var figure = new PathFigure
            {
                StartPoint = new System.Windows.Point(4.8, 3.84),
                IsClosed = true,
                IsFilled = true
            };
            figure.Segments.Add(new LineSegment(new System.Windows.Point(27.2, 3.84), true));
            figure.Segments.Add(new LineSegment(new System.Windows.Point(27.2, 18.56), true));
            figure.Segments.Add(new QuadraticBezierSegment(
                new System.Windows.Point(27.2, 28.16),
                new System.Windows.Point(16, 30.4), true));
            figure.Segments.Add(new QuadraticBezierSegment(
                new System.Windows.Point(4.8, 28.16),
                new System.Windows.Point(4.8, 18.56), true));
            geometry.Figures.Add(figure);

            // Dark fill shared by the shield body and the pupil drawn later.
            var fillBrush = new SolidColorBrush(Color.FromRgb(14, 17, 23));
            var penBrush = new SolidColorBrush(dotColor);
            var pen = new Pen(penBrush, 2.2);

            ctx.DrawGeometry(fillBrush, pen, geometry);

            // Dot in the center.
            var dotBrush = new SolidColorBrush(dotColor);
            // Horizontal ellipse with radii 6.4 by 4.8, centered in the shield's upper half.
            ctx.DrawEllipse(dotBrush, null, new System.Windows.Point(16, 14.72), 6.4, 4.8);

            // Inner pupil — dark circle centered on the dot.
            ctx.DrawEllipse(fillBrush, null, new System.Windows.Point(16, 14.72), 2.88, 2.88);
        }

        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);

        // The bitmap is encoded to PNG and reloaded as a System.Drawing bitmap, because that type
        // provides GetHicon.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        stream.Seek(0, SeekOrigin.Begin);

        using var bmpFromImage = new System.Drawing.Bitmap(stream);
        // The returned handle belongs to this class and is released with DestroyIcon in Dispose.
        return bmpFromImage.GetHicon();
    }

    // -------------------------------------------------------------------------
    // Cleanup
    // -------------------------------------------------------------------------

    public void Dispose()
    {
        // Unhooked first, so a late state change cannot modify an icon that is being deleted.
        _watcher.StateMachine.StateChanged -= OnStateChanged;

        if (_notifyActive)
        {
            // Delete is sent only when the icon was added, and the flag is cleared afterward so a
            // repeated Dispose does not send it again.
            Shell_NotifyIcon(NimDelete, ref _notifyData);
            _notifyActive = false;
        }

        // The three icon handles are destroyed here, but the fields are not reset to zero.
        if (_iconGreen != IntPtr.Zero) DestroyIcon(_iconGreen);
        if (_iconAmber != IntPtr.Zero) DestroyIcon(_iconAmber);
        if (_iconRed != IntPtr.Zero) DestroyIcon(_iconRed);

        if (_hwndSource is not null)
        {
            // The hook is removed before the window is disposed, so no message reaches WndProc
            // afterward.
            _hwndSource.RemoveHook(WndProc);
            _hwndSource.Dispose();
            _hwndSource = null;
        }
    }

    /// <summary>
    /// Two sequential ints, matching the point structure GetCursorPos fills in physical screen
    /// pixels.
    /// </summary>
    private struct CursorPoint { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out CursorPoint lpPoint);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Returns the same id in every process for the same string, which is how the TaskbarCreated
    /// broadcast is recognized.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);
}
