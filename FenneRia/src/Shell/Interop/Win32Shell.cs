using System.Runtime.InteropServices;

namespace FenneRia.Shell.Interop;

/// <summary>
/// The Win32 window, menu and notification-area calls behind the Windows shell adapter and its
/// tray icon. Declarations only; every caller runs on Windows alone.
/// </summary>
internal static class Win32Shell
{
    /// <summary>Parent that makes a window message-only: never shown, still receives messages.</summary>
    public const nint HWND_MESSAGE = -3;

    public const uint WmNull = 0x0000;
    public const uint WmCommand = 0x0111;
    public const uint WmLButtonUp = 0x0202;

    public const uint NimAdd = 0x0;
    public const uint NimModify = 0x1;
    public const uint NimDelete = 0x2;

    /// <summary>
    /// These go into uFlags and name the fields of NotifyIconData that the shell reads. A field
    /// without its flag is ignored.
    /// </summary>
    public const uint NimaskMessage = 0x01;
    public const uint NimaskIcon = 0x02;
    public const uint NimaskTip = 0x04;
    public const uint NimaskInfo = 0x10;

    public const uint NiifInfo = 0x1;

    public const uint MfString = 0x0000;
    public const uint MfSeparator = 0x0800;

    public const uint TpmReturnCmd = 0x0100;

    /// <summary>
    /// A delegate handed to native code as a function pointer must stay referenced for as long as
    /// the window exists. Otherwise the garbage collector can free the thunk that the window still
    /// calls.
    /// </summary>
    public delegate nint WindowProcedure(nint hWnd, uint message, nint wParam, nint lParam);

    /// <summary>WNDCLASSEXW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WindowClass
    {
        /// <summary>
        /// cbSize must hold the marshalled size of this struct before RegisterClassExW; any other
        /// value is rejected.
        /// </summary>
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>NOTIFYICONDATAW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        /// <summary>
        /// The shell tells the layout from cbSize, so it must hold the marshalled size of this
        /// whole struct. Field order and the ByValTStr sizes must match NOTIFYICONDATAW.
        /// </summary>
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// ByValTStr gives an inline buffer of 128 UTF-16 characters, including the terminator, not
        /// a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        /// <summary>
        /// In the native struct this is a union: the balloon timeout, or the version used with
        /// NIM_SETVERSION.
        /// </summary>
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// A null module name returns the handle of the running executable.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string? moduleName);

    /// <summary>
    /// Returns the class atom, or 0 on failure. SetLastError lets the caller read the reason with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassExW(ref WindowClass windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterClassW(string className, nint instance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowExW(
        uint exStyle, string className, string? windowName, uint style,
        int x, int y, int width, int height,
        nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint DefWindowProcW(nint hWnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessageW(nint hWnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(nint hWnd, Win32ShowWindowCommands command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyMenu(nint menu);

    /// <summary>
    /// With MfSeparator the shell ignores the id and the text, so the text may be null.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AppendMenuW(nint menu, uint flags, nuint id, string? text);

    /// <summary>With <see cref="TpmReturnCmd"/> the result is the chosen command id, 0 for none.</summary>
    [DllImport("user32.dll")]
    public static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hWnd, nint rect);

    /// <summary>
    /// The caller owns the icon handles returned by ExtractIconExW and releases each one here.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(nint icon);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);

    /// <summary>Returns the number of icons extracted.</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint ExtractIconExW(string file, int index, out nint large, out nint small, uint icons);
}

/// <summary>The ShowWindow commands the shell adapter uses.</summary>
internal enum Win32ShowWindowCommands
{
    Hide = 0,
    Show = 5,
    Restore = 9
}
