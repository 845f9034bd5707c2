/*
 * Declares the platform-invoke bindings and constants the launcher needs: user32, kernel32,
 * shell32, ole32, shlwapi and dwmapi calls for the raw window, message loop, DPI handling and
 * single-instance check, plus the flat GDI+ API for drawing. WindowApi holds window, message and
 * system calls along with message-cracking helpers. GdiPlusApi holds drawing, text, font, image
 * and encoder entry points. Every GDI+ function returns a status code where 0 means success, and
 * each object it creates is released by its matching Delete or Dispose call. Handles travel as
 * nint, and the structs passed by ref are declared in WindowHost.cs.
 */
using System;
using System.Runtime.InteropServices;
namespace Dalsatec.Launcher;
public static class WindowApi
{
    /// <summary>
    /// Looks up a top-level window by class name, title or both, where a null argument matches any;
    /// returns zero when no window matches.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindowW(string? c, string? t);
    /// <summary>
    /// Sets a DWM attribute from a value passed by reference together with its byte size, and
    /// returns an HRESULT.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint h, int a, ref int v, int n);
    /// <summary>
    /// Opens a file, folder or URL with the given shell verb; a result above 32 means success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern nint ShellExecuteW(nint h, string op, string f, string? p, string? d, int show);
    /// <summary>
    /// Initialises COM for the calling thread; the coinit flags choose the apartment model.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int CoInitializeEx(nint reserved, uint coinit);
    /// <summary>
    /// Creates a COM object from its class and interface ids and returns the interface pointer
    /// through ppv.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int CoCreateInstance(ref Guid rclsid, nint outer, uint ctx, ref Guid riid, out nint ppv);
    /// <summary>
    /// Builds an in-memory IStream over the given bytes, the stream form that
    /// GdipCreateBitmapFromStream accepts; returns zero on failure.
    /// </summary>
    [DllImport("shlwapi.dll")]
    public static extern nint SHCreateMemStream(byte[] p, uint n);

    /// <summary>
    /// Returns the class atom, or 0 on failure; the caller must set cbSize in the struct.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern ushort RegisterClassExW(ref WNDCLASSEXW c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowExW(uint ex, string cls, string title, uint style, int x, int y, int w, int h, nint parent, nint menu, nint hinst, nint param);
    [DllImport("user32.dll")] public static extern nint DefWindowProcW(nint h, uint m, nint w, nint l);
    /// <summary>
    /// Blocks until a message arrives; returns a positive value for a message, 0 for WM_QUIT and -1
    /// on error.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessageW(out MSG m, nint h, uint a, uint b);
    [DllImport("user32.dll")] public static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] public static extern nint DispatchMessageW(ref MSG m);
    [DllImport("user32.dll")] public static extern void PostQuitMessage(int code);
    /// <summary>
    /// Queues a message for the window's thread and returns without waiting, so it can be called
    /// from any thread.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool PostMessageW(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] public static extern bool UpdateWindow(nint h);
    [DllImport("user32.dll")] public static extern bool DestroyWindow(nint h);
    /// <summary>
    /// A zero rectangle pointer invalidates the whole client area; erase false asks for no
    /// background erase.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool InvalidateRect(nint h, nint r, bool erase);
    [DllImport("user32.dll")] public static extern nint BeginPaint(nint h, out PAINTSTRUCT ps);
    [DllImport("user32.dll")] public static extern bool EndPaint(nint h, ref PAINTSTRUCT ps);
    [DllImport("user32.dll")] public static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int hh, uint flags);
    /// <summary>
    /// With a null callback, the timer posts WM_TIMER to the window with its id in wParam; reusing
    /// an id replaces that timer.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint SetTimer(nint h, nint id, uint ms, nint cb);
    [DllImport("user32.dll")] public static extern bool ScreenToClient(nint h, ref POINT p);
    [DllImport("user32.dll")] public static extern nint LoadCursorW(nint hinst, nint id);
    [DllImport("user32.dll")] public static extern nint SetCursor(nint h);
    /// <summary>
    /// Loads an icon, cursor or bitmap; with LR_SHARED, the system manages the returned handle and
    /// it must not be destroyed.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint LoadImageW(nint hinst, nint id, uint type, int cx, int cy, uint flags);
    /// <summary>
    /// Requests a one-shot notification such as WM_MOUSELEAVE; the struct's cbSize must be set.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT t);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint h);

    /// <summary>
    /// Returns the DPI of the window's monitor, or 0 when it cannot tell.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(nint h);
    [DllImport("user32.dll")] public static extern nint SetProcessDpiAwarenessContext(nint ctx); // -4 = per-monitor v2
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] public static extern nint GetDC(nint h);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint h, nint dc);
    [DllImport("gdi32.dll")] public static extern int GetDeviceCaps(nint dc, int idx);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandleW(string? n);
    /// <summary>
    /// Creates or opens a named mutex; when the name already exists, a handle is still returned and
    /// the last error becomes ERROR_ALREADY_EXISTS.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint CreateMutexW(nint sa, bool owner, string name);
    [DllImport("kernel32.dll")] public static extern int GetLastError();

    /// <summary>
    /// Standard Win32 message ids; WM_APP starts the range that is free for application-defined
    /// messages.
    /// </summary>
    public const uint WM_DESTROY = 0x0002, WM_PAINT = 0x000F, WM_ERASEBKGND = 0x0014, WM_SETCURSOR = 0x0020,
        WM_NCHITTEST = 0x0084, WM_KEYDOWN = 0x0100, WM_TIMER = 0x0113, WM_MOUSEMOVE = 0x0200, WM_LBUTTONUP = 0x0202,
        WM_MOUSELEAVE = 0x02A3, WM_DPICHANGED = 0x02E0, WM_APP = 0x8000;
    /// <summary>
    /// IDC_ and IDI_ values are resource ids passed as integer pointers, so equal numbers can name
    /// different cursor and icon resources.
    /// </summary>
    public const int HTCLIENT = 1, IDC_ARROW = 32512, IDC_HAND = 32649, IDI_APPLICATION = 32512, SW_SHOWNORMAL = 1, SW_MINIMIZE = 6;
    public const uint TME_LEAVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    public const uint WS_POPUP = 0x80000000, WS_SYSMENU = 0x80000, WS_MINIMIZEBOX = 0x20000, WS_EX_APPWINDOW = 0x40000;
    public const uint IMAGE_ICON = 1, LR_DEFAULTSIZE = 0x40, LR_SHARED = 0x8000, COINIT_APARTMENTTHREADED = 0x2;
    /// <summary>
    /// Indices for screen metrics and device capabilities, plus the error code that reports an
    /// existing object name.
    /// </summary>
    public const int SM_CXSCREEN = 0, SM_CYSCREEN = 1, LOGPIXELSX = 88, ERROR_ALREADY_EXISTS = 183;
    /// <summary>
    /// DWM attribute id for the corner preference, and the value that asks for rounded corners.
    /// </summary>
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;

    /// <summary>
    /// Extract the low and high 16 bits of a message parameter as signed values, so mouse
    /// coordinates left of or above the primary monitor stay negative: for 0x0032FFF6, LOWORD gives
    /// -10 and HIWORD gives 50.
    /// </summary>
    public static int LOWORD(nint v) => (short)(v.ToInt64() & 0xFFFF);
    public static int HIWORD(nint v) => (short)((v.ToInt64() >> 16) & 0xFFFF);
}

/// <summary>
/// Flat GDI+ API: every call returns a status where 0 is Ok, and the caller owns each created
/// object and frees it with the matching Delete or Dispose function.
/// </summary>
public static class GdiPlusApi
{
    /// <summary>
    /// Must succeed before any other GDI+ call; the returned token identifies the session.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdiplusStartup(out nint token, ref GdiplusStartupInput input, nint output);
    [DllImport("gdiplus.dll")] public static extern int GdipCreateFromHDC(nint hdc, out nint g);
    [DllImport("gdiplus.dll")] public static extern int GdipDeleteGraphics(nint g);
    [DllImport("gdiplus.dll")] public static extern int GdipSetSmoothingMode(nint g, int m);
    [DllImport("gdiplus.dll")] public static extern int GdipSetTextRenderingHint(nint g, int h);
    [DllImport("gdiplus.dll")] public static extern int GdipSetInterpolationMode(nint g, int m);
    [DllImport("gdiplus.dll")] public static extern int GdipSetPixelOffsetMode(nint g, int m);
    [DllImport("gdiplus.dll")] public static extern int GdipSetCompositingMode(nint g, int m);
    /// <summary>
    /// Scales all later drawing on the graphics; order chooses whether the scale applies before or
    /// after the existing transform.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipScaleWorldTransform(nint g, float sx, float sy, int order);
    [DllImport("gdiplus.dll")] public static extern int GdipResetWorldTransform(nint g);
    /// <summary>
    /// combine selects how the new clip merges with the current one, for example replace or
    /// intersect.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipSetClipRect(nint g, float x, float y, float w, float h, int combine);
    [DllImport("gdiplus.dll")] public static extern int GdipSetClipPath(nint g, nint path, int combine);
    [DllImport("gdiplus.dll")] public static extern int GdipResetClip(nint g);
    [DllImport("gdiplus.dll")] public static extern int GdipCreateSolidFill(uint argb, out nint brush);
    /// <summary>
    /// Linear gradient between two points with a start and an end colour; mode sets the wrap
    /// behaviour outside them.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipCreateLineBrush(ref PointF p1, ref PointF p2, uint c1, uint c2, int mode, out nint brush);
    [DllImport("gdiplus.dll")] public static extern int GdipDeleteBrush(nint b);
    [DllImport("gdiplus.dll")] public static extern int GdipFillRectangle(nint g, nint b, float x, float y, float w, float h);
    /// <summary>
    /// mode is the fill rule used for self-intersecting outlines.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipFillPolygon(nint g, nint b, PointF[] pts, int count, int mode);
    [DllImport("gdiplus.dll")] public static extern int GdipCreatePen1(uint argb, float width, int unit, out nint pen);
    [DllImport("gdiplus.dll")] public static extern int GdipDeletePen(nint p);
    [DllImport("gdiplus.dll")] public static extern int GdipDrawLine(nint g, nint p, float x1, float y1, float x2, float y2);
    [DllImport("gdiplus.dll")] public static extern int GdipDrawPath(nint g, nint p, nint path);
    [DllImport("gdiplus.dll")] public static extern int GdipCreatePath(int mode, out nint path);
    [DllImport("gdiplus.dll")] public static extern int GdipDeletePath(nint p);
    [DllImport("gdiplus.dll")] public static extern int GdipAddPathArc(nint p, float x, float y, float w, float h, float start, float sweep);
    [DllImport("gdiplus.dll")] public static extern int GdipAddPathEllipse(nint p, float x, float y, float w, float h);
    [DllImport("gdiplus.dll")] public static extern int GdipClosePathFigure(nint p);
    [DllImport("gdiplus.dll")] public static extern int GdipFillPath(nint g, nint b, nint path);
    /// <summary>
    /// Gradient that blends from a centre colour to surround colours along the path's outline;
    /// count is in/out and receives how many colours were accepted.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipCreatePathGradientFromPath(nint path, out nint brush);
    [DllImport("gdiplus.dll")] public static extern int GdipSetPathGradientCenterColor(nint b, uint color);
    [DllImport("gdiplus.dll")] public static extern int GdipSetPathGradientSurroundColorsWithCount(nint b, uint[] colors, ref int count);
    /// <summary>
    /// Private font collections hold fonts loaded from memory or a file without installing them;
    /// family names are read back into a caller-supplied char buffer.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipNewPrivateFontCollection(out nint coll);
    [DllImport("gdiplus.dll")] public static extern int GdipPrivateAddMemoryFont(nint coll, nint mem, int len);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] public static extern int GdipPrivateAddFontFile(nint coll, string path);
    [DllImport("gdiplus.dll")] public static extern int GdipGetFontCollectionFamilyCount(nint coll, out int n);
    [DllImport("gdiplus.dll")] public static extern int GdipGetFontCollectionFamilyList(nint coll, int n, [Out] nint[] fams, out int found);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] public static extern int GdipGetFamilyName(nint fam, [Out] char[] name, ushort lang);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] public static extern int GdipCreateFontFamilyFromName(string name, nint coll, out nint fam);
    [DllImport("gdiplus.dll")] public static extern int GdipGetGenericFontFamilySansSerif(out nint fam);
    [DllImport("gdiplus.dll")] public static extern int GdipCreateFont(nint fam, float size, int style, int unit, out nint font);
    [DllImport("gdiplus.dll")] public static extern int GdipDeleteFont(nint f);
    /// <summary>
    /// Text layout object: alignment takes near, centre or far, and trimming controls how
    /// overflowing text is cut.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipCreateStringFormat(int flags, ushort lang, out nint fmt);
    [DllImport("gdiplus.dll")] public static extern int GdipDeleteStringFormat(nint f);
    [DllImport("gdiplus.dll")] public static extern int GdipSetStringFormatAlign(nint f, int a);
    [DllImport("gdiplus.dll")] public static extern int GdipSetStringFormatLineAlign(nint f, int a);
    [DllImport("gdiplus.dll")] public static extern int GdipSetStringFormatTrimming(nint f, int t);
    /// <summary>
    /// A len of -1 draws up to the string's terminator; the rectangle is the layout box in world
    /// units.
    /// </summary>
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] public static extern int GdipDrawString(nint g, string s, int len, nint font, ref RectF r, nint fmt, nint brush);
    /// <summary>
    /// Returns the bounding box plus how many characters and lines fit into the layout rectangle.
    /// </summary>
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] public static extern int GdipMeasureString(nint g, string s, int len, nint font, ref RectF r, nint fmt, out RectF bounds, out int chars, out int lines);
    [DllImport("gdiplus.dll")] public static extern int GdipCreateBitmapFromStream(nint stream, out nint bmp);
    /// <summary>
    /// With scan0 zero and stride 0, GDI+ allocates and owns the pixel memory.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, nint scan0, out nint bmp);
    /// <summary>
    /// Returns a graphics that draws into the bitmap; delete it once drawing is done.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipGetImageGraphicsContext(nint bmp, out nint g);
    [DllImport("gdiplus.dll")] public static extern int GdipGetImageWidth(nint bmp, out uint w);
    [DllImport("gdiplus.dll")] public static extern int GdipGetImageHeight(nint bmp, out uint h);
    [DllImport("gdiplus.dll")] public static extern int GdipDrawImageRect(nint g, nint bmp, float x, float y, float w, float h);
    /// <summary>
    /// Draws a source rectangle of the image into a destination rectangle; unit gives the source
    /// units, and the attribute and callback arguments may be zero.
    /// </summary>
    [DllImport("gdiplus.dll")] public static extern int GdipDrawImageRectRect(nint g, nint bmp, float dx, float dy, float dw, float dh, float sx, float sy, float sw, float sh, int unit, nint attrs, nint cb, nint data);
    [DllImport("gdiplus.dll")] public static extern int GdipDrawImageRectI(nint g, nint bmp, int x, int y, int w, int h);
    [DllImport("gdiplus.dll")] public static extern int GdipDisposeImage(nint bmp);
    /// <summary>
    /// Saves with the encoder identified by its CLSID; p may be zero for default encoder
    /// parameters.
    /// </summary>
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] public static extern int GdipSaveImageToFile(nint bmp, string path, ref Guid encoder, nint p);

    /// <summary>
    /// Encoder CLSID passed to GdipSaveImageToFile to write PNG files.
    /// </summary>
    public static Guid PngEncoder = new Guid("557CF406-1A04-11D3-9A73-0000F81EF32E");
}
