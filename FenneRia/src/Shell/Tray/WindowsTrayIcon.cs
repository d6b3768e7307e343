/*
 * Shows the application icon in the Windows notification area and routes its mouse and menu events
 * back to managed code. TryCreate registers a uniquely named window class, creates a message-only
 * window of that class, and adds the icon with WmTrayIcon as its callback message. SetTooltip,
 * ShowNotice and Dispose later address the same icon through that window and TrayIconId. SetMenu
 * builds a popup menu whose command ids index into _commands. WindowProcedure turns left clicks
 * into Activated and a right-button release into showing that menu. Dispose releases the icon, the
 * menu, the icon handle, the window and the class, in that order.
 */
using System.Runtime.InteropServices;
using FenneRia.Shell.Interop;

namespace FenneRia.Shell.Tray;

/// <summary>
/// A notification-area icon implemented directly against Win32.
/// It owns a message-only window to receive the callback, because the Photino window may be hidden while this icon stays visible.
/// </summary>
public sealed class WindowsTrayIcon : ITrayIcon
{
    /// <summary>
    /// Menu ids start at 1 because TrackPopupMenu with the return-command flag returns 0 when
    /// nothing is chosen; entry n of _commands has id FirstCommandId + n.
    /// </summary>
    private const uint FirstCommandId = 1;
    private const uint TrayIconId = 1;
    /// <summary>
    /// A private message value above WM_USER, given to the shell as uCallbackMessage so that mouse
    /// events on the icon arrive with it.
    /// </summary>
    private const uint WmTrayIcon = 0x0401;
    private const uint WmLButtonDblClk = 0x0203;
    private const uint WmRButtonUp = 0x0205;
    private const uint MfGrayed = 0x0001;
    private const uint TpmRightButton = 0x0002;

    /// <summary>
    /// The GUID suffix gives each instance its own class name, so RegisterClassExW is not refused
    /// for a name already registered in the process.
    /// </summary>
    private readonly string _className = $"FenneRiaTray_{Guid.NewGuid():N}";
    /// <summary>
    /// Actions of the command entries in menu order; the index is the command id minus
    /// FirstCommandId.
    /// </summary>
    private readonly List<Action> _commands = [];

    /// <summary>
    /// Kept in a field so the delegate is not garbage collected while native code still calls
    /// through the function pointer made from it.
    /// </summary>
    private Win32Shell.WindowProcedure? _windowProcedure;
    private nint _messageWindow;
    private nint _icon;
    private nint _menu;
    private ushort _classAtom;
    /// <summary>
    /// Set only when the add succeeded; it gates SetTooltip, ShowNotice and the delete in Dispose,
    /// and it is what IsAvailable reports.
    /// </summary>
    private bool _iconAdded;

    public bool IsAvailable => _iconAdded;

    public event Action? Activated;

    public bool TryCreate(string tooltip)
    {
        var instance = Win32Shell.GetModuleHandleW(null);

        _windowProcedure = WindowProcedure;
        var windowClass = new Win32Shell.WindowClass
        {
            cbSize        = (uint)Marshal.SizeOf<Win32Shell.WindowClass>(),
            lpfnWndProc   = Marshal.GetFunctionPointerForDelegate(_windowProcedure),
            hInstance     = instance,
            lpszClassName = _className,
        };

        _classAtom = Win32Shell.RegisterClassExW(ref windowClass);
        // A zero atom means registration failed and no window exists yet, so the tray stays
        // unavailable.
        if (_classAtom == 0) return false;

        // HWND_MESSAGE makes a message-only window: it is never shown but still receives the tray
        // callback and WM_COMMAND.
        _messageWindow = Win32Shell.CreateWindowExW(
            0, _className, null, 0, 0, 0, 0, 0,
            Win32Shell.HWND_MESSAGE, nint.Zero, instance, nint.Zero);
        // The class stays registered on this path; Dispose unregisters it because _classAtom is
        // non-zero.
        if (_messageWindow == nint.Zero) return false;

        _icon = LoadApplicationIcon();

        var data = CreateIconData();
        // The icon flag is added only when an icon was loaded, so a missing icon still adds an
        // entry with a tip and a callback.
        data.uFlags            = Win32Shell.NimaskMessage | Win32Shell.NimaskTip | (_icon == nint.Zero ? 0u : Win32Shell.NimaskIcon);
        data.uCallbackMessage  = WmTrayIcon;
        data.hIcon             = _icon;
        // Text is cut to fixed limits: 127 for the tip, 63 for the notice title and 255 for its
        // message. For example, a 200-character tooltip keeps its first 127 characters.
        data.szTip             = Truncate(tooltip, 127);

        _iconAdded = Win32Shell.Shell_NotifyIconW(Win32Shell.NimAdd, ref data);
        return _iconAdded;
    }

    public void SetTooltip(string tooltip)
    {
        // Before TryCreate succeeds there is no icon to modify, so the call does nothing.
        if (!_iconAdded) return;

        var data = CreateIconData();
        data.uFlags = Win32Shell.NimaskTip;
        data.szTip  = Truncate(tooltip, 127);
        Win32Shell.Shell_NotifyIconW(Win32Shell.NimModify, ref data);
    }

    public void SetMenu(IReadOnlyList<TrayMenuItem> items)
    {
        // The old menu is destroyed and its actions are cleared, so ids restart at FirstCommandId
        // for the new list.
        if (_menu != nint.Zero)
        {
            Win32Shell.DestroyMenu(_menu);
            _menu = nint.Zero;
        }

        _commands.Clear();

        var menu = Win32Shell.CreatePopupMenu();
        // If creation fails, the old menu is already gone, so ShowMenu finds no menu and does
        // nothing.
        if (menu == nint.Zero) return;

        foreach (var item in items)
        {
            if (item.IsSeparator) { Win32Shell.AppendMenuW(menu, Win32Shell.MfSeparator, nuint.Zero, null); continue; }

            if (item.Invoke is null)
            {
                // Entries without an action are shown greyed out.
                Win32Shell.AppendMenuW(menu, Win32Shell.MfString | MfGrayed, nuint.Zero, item.Text);
                continue;
            }

            _commands.Add(item.Invoke);
            // Ids follow the order in which commands are added. For Open, separator, Quit, Open
            // gets id 1 and Quit gets id 2; separators and labels take no id.
            var id = FirstCommandId + (uint)(_commands.Count - 1);
            Win32Shell.AppendMenuW(menu, Win32Shell.MfString, id, item.Text);
        }

        _menu = menu;
    }

    public void ShowNotice(string title, string message)
    {
        if (!_iconAdded) return;

        var data = CreateIconData();
        // Only the info flag is set, so this balloon notice leaves the tip and the icon as they
        // are.
        data.uFlags      = Win32Shell.NimaskInfo;
        data.szInfoTitle = Truncate(title, 63);
        data.szInfo      = Truncate(message, 255);
        data.dwInfoFlags = Win32Shell.NiifInfo;
        Win32Shell.Shell_NotifyIconW(Win32Shell.NimModify, ref data);
    }

    private nint WindowProcedure(nint hWnd, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            case Win32Shell.WmCommand:
                // The low 16 bits of wParam carry the menu command id.
                InvokeCommand(unchecked((uint)wParam & 0xffff));
                return nint.Zero;

            case WmTrayIcon:
                // For the tray callback, the low word of lParam holds the mouse message that hit
                // the icon.
                OnTrayMessage(unchecked((uint)lParam & 0xffff));
                return nint.Zero;

            default:
                return Win32Shell.DefWindowProcW(hWnd, message, wParam, lParam);
        }
    }

    private void OnTrayMessage(uint mouseMessage)
    {
        switch (mouseMessage)
        {
            // A single click or a double click is treated as activation.
            case Win32Shell.WmLButtonUp or WmLButtonDblClk:
                Activated?.Invoke();
                break;

            case WmRButtonUp:
                ShowMenu();
                break;
        }
    }

    private void ShowMenu()
    {
        // Nothing is shown before SetMenu has built a menu, or when the cursor position cannot be
        // read.
        if (_menu == nint.Zero || !Win32Shell.GetCursorPos(out var cursor)) return;

        // The documented dance (see the tray callback docs): the owning window has to be foreground for
        // the menu to dismiss when the user clicks away, and a WM_NULL afterwards discards the stray
        // message Windows can leave behind.
        Win32Shell.SetForegroundWindow(_messageWindow);
        var command = Win32Shell.TrackPopupMenu(_menu, Win32Shell.TpmReturnCmd | TpmRightButton, cursor.X, cursor.Y, 0, _messageWindow, nint.Zero);
        Win32Shell.PostMessageW(_messageWindow, Win32Shell.WmNull, nint.Zero, nint.Zero);

        // With the return-command flag, the chosen id comes back as the result instead of as
        // WM_COMMAND.
        if (command > 0) InvokeCommand((uint)command);
    }

    private void InvokeCommand(uint id)
    {
        var index = (int)id - (int)FirstCommandId;
        // Ids outside the list, such as 0 or ids left over from a replaced menu, are ignored.
        if (index >= 0 && index < _commands.Count) _commands[index]();
    }

    /// <summary>
    /// Every shell call identifies the icon by this window handle and TrayIconId; empty strings
    /// fill the text fields that the caller does not set.
    /// </summary>
    private Win32Shell.NotifyIconData CreateIconData() => new()
    {
        cbSize  = (uint)Marshal.SizeOf<Win32Shell.NotifyIconData>(),
        hWnd    = _messageWindow,
        uID     = TrayIconId,
        szTip   = string.Empty,
        szInfo  = string.Empty,
        szInfoTitle = string.Empty,
    };

    private static nint LoadApplicationIcon()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable)) return nint.Zero;

        // Index 0 is the application icon stamped into the executable; the small variant is preferred
        // and the large one is released when both were extracted.
        if (Win32Shell.ExtractIconExW(executable, 0, out var large, out var small, 1) == 0) return nint.Zero;
        if (large != nint.Zero && small != nint.Zero) Win32Shell.DestroyIcon(large);
        // If only the large icon was extracted, it is returned instead.
        return small != nint.Zero ? small : large;
    }

    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];

    public void Dispose()
    {
        // The icon is removed first, while the window that identifies it still exists.
        if (_iconAdded)
        {
            var data = CreateIconData();
            Win32Shell.Shell_NotifyIconW(Win32Shell.NimDelete, ref data);
            _iconAdded = false;
        }

        if (_menu != nint.Zero) { Win32Shell.DestroyMenu(_menu); _menu = nint.Zero; }
        if (_icon != nint.Zero) { Win32Shell.DestroyIcon(_icon); _icon = nint.Zero; }

        if (_messageWindow != nint.Zero)
        {
            Win32Shell.DestroyWindow(_messageWindow);
            _messageWindow = nint.Zero;
        }

        // A class can only be unregistered once its windows are destroyed, so this step comes
        // after DestroyWindow.
        if (_classAtom != 0)
        {
            Win32Shell.UnregisterClassW(_className, Win32Shell.GetModuleHandleW(null));
            _classAtom = 0;
        }

        // Released last, after the window that could call it is gone.
        _windowProcedure = null;
    }
}
