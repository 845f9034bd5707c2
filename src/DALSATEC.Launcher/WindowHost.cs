/*
 * Runs the launcher's frameless window on a single thread and draws every frame itself with GDI+.
 * Run sets DPI awareness, enforces one instance through a named mutex, creates the window, starts
 * the app's check and its side-info load, then pumps messages until the window is destroyed. Shot
 * does the same rendering into a PNG without a window. Proc handles each message: a 40 ms timer
 * and the app's change notifications trigger repaints, and Paint renders into an off-screen bitmap
 * before copying it to the screen. Render lays everything out on a 960x632 canvas and records
 * clickable rectangles in _hits, which HitAt, the cursor logic and Click read back.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsatec.Launcher;

/// <summary>
/// Win32 layouts passed by ref or out to the user32 calls; field order and sizes must match the
/// native definitions, and cbSize fields must be filled in before the call.
/// </summary>
[StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
[StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
[StructLayout(LayoutKind.Sequential)] public struct TRACKMOUSEEVENT { public int cbSize; public uint dwFlags; public IntPtr hwndTrack; public uint dwHoverTime; }
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct WNDCLASSEXW { public int cbSize; public uint style; public IntPtr lpfnWndProc; public int cbClsExtra, cbWndExtra; public IntPtr hInstance, hIcon, hCursor, hbrBackground, lpszMenuName, lpszClassName, hIconSm; }
[StructLayout(LayoutKind.Sequential)] public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }
/// <summary>
/// PAINTSTRUCT ends in 32 reserved bytes, marshalled as a fixed-length array so the struct has the
/// size BeginPaint writes.
/// </summary>
[StructLayout(LayoutKind.Sequential)] public struct PAINTSTRUCT { public IntPtr hdc; public int fErase; public RECT rc; public int fRestore, fIncUpdate; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgb; }
/// <summary>
/// Passed to GdiplusStartup; the version field selects the GDI+ interface level.
/// </summary>
[StructLayout(LayoutKind.Sequential)] public struct GdiplusStartupInput { public uint GdiplusVersion; public IntPtr DebugEventCallback; public int SuppressBackgroundThread, SuppressExternalCodecs; }

/// <summary>Main launcher window: a frameless Win32 window. Each frame is rendered with GDI+ onto an
/// off-screen bitmap (Gfx) and then copied to the window's device context.</summary>
public static class WindowHost
{
    /// <summary>
    /// GDI+ pixel-format identifiers: straight ARGB for the self-check image saved to PNG, and
    /// premultiplied ARGB for the back buffer that is copied to the screen on each paint.
    /// </summary>
    const int PixelFormat32bppArgb = 0x26200A, PixelFormat32bppPArgb = 0xE200B;
    /// <summary>
    /// Screen-copy settings: source copy replaces pixels without alpha blending, and nearest
    /// neighbour keeps the 1:1 copy from being resampled.
    /// </summary>
    const int CompositingModeSourceCopy = 1, InterpolationModeNearestNeighbor = 5;

    /// <summary>
    /// Set by Shot or Run before any rendering or message handling; the null-forgiving initialiser
    /// means nothing here may run earlier.
    /// </summary>
    static App _app = null!;
    /// <summary>
    /// Window handle, cached back-buffer bitmap and the two decoded resource images; _logo is
    /// checked for zero before it is drawn.
    /// </summary>
    static IntPtr _hwnd, _back, _logo, _sign;
    /// <summary>
    /// Pixel size of _back, compared with the client rectangle on every paint to decide whether to
    /// reallocate it.
    /// </summary>
    static int _bw, _bh;
    /// <summary>
    /// Device pixels per canvas unit, which is DPI divided by 96. At 144 DPI it is 1.5, so canvas
    /// point (100, 40) lands on pixel (150, 60), and mouse pixels are divided by it for hit
    /// testing.
    /// </summary>
    static float _scale = 1f;
    /// <summary>
    /// Hit id currently under the mouse, empty when there is none; a change triggers a repaint so
    /// the hover styling follows.
    /// </summary>
    static string _hover = "";
    /// <summary>
    /// Clickable rectangles in canvas units, paired with ids. Each Render clears and refills them
    /// in draw order, so they always describe the last painted frame.
    /// </summary>
    static readonly List<(RectF r, string id)> _hits = new();
    /// <summary>
    /// True while a TME_LEAVE request is active; Windows ends the request after delivering
    /// WM_MOUSELEAVE, so it is re-armed on the next move.
    /// </summary>
    static bool _tracking;
    /// <summary>
    /// Temporary status message, plus the tick count at which it stops replacing the progress
    /// status.
    /// </summary>
    static string _toast = "";
    static long _toastUntil;
    /// <summary>
    /// Cancels LoadSideInfo when the window closes or the self-check ends.
    /// </summary>
    static readonly CancellationTokenSource _sideCts = new();
    /// <summary>Rendering self-check: render a full frame, save it to a PNG and return the exit code.</summary>
    public static int Shot(App app, string path, double seconds, float scale)
    {
        _app = app;
        // GDI+ must be started before any image is decoded or drawn.
        Gfx.Startup();
        _logo = Gfx.LoadImage(Gfx.Resource("logo.png"));
        _sign = Gfx.LoadImage(Gfx.Resource("sign.png"));
        // Starts the same check Run starts, with the verify flag off, so the captured frame shows
        // real progress state.
        app.Start(false);
        var side = Task.Run(() => app.LoadSideInfo(_sideCts.Token));
        // Polls every 100 ms until the side info has loaded, the app is idle and its phase has
        // left Idle, or until the time limit passes; with seconds at 0, the frame is rendered at
        // once.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline && (!side.IsCompleted || app.Busy || app.P.Phase == Phase.Idle))
            Thread.Sleep(100);

        // Renders at the requested scale of the 960x632 canvas; scale 2 gives a 1920x1264 image.
        int wid = (int)(960 * scale), hei = (int)(632 * scale);
        GdiPlusApi.GdipCreateBitmapFromScan0(wid, hei, 0, PixelFormat32bppArgb, IntPtr.Zero, out IntPtr bmp);
        GdiPlusApi.GdipGetImageGraphicsContext(bmp, out IntPtr gr);
        var gfx = new Gfx(gr); gfx.Setup(scale); Render(gfx);
        GdiPlusApi.GdipDeleteGraphics(gr);
        // Status 0 is GDI+ Ok and becomes exit code 0, while any failure gives 1; background work
        // is then cancelled and given up to 3 s to finish, with its exceptions swallowed.
        int status = GdiPlusApi.GdipSaveImageToFile(bmp, System.IO.Path.GetFullPath(path), ref GdiPlusApi.PngEncoder, IntPtr.Zero);
        GdiPlusApi.GdipDisposeImage(bmp);
        Log.Write($"shot {path}: status {status}, phase {app.P.Phase}");
        _sideCts.Cancel();
        app.Cancel();
        try { app.Wait().Wait(3000); } catch { }
        return status == 0 ? 0 : 1;
    }

    const string ClassName = "DALSATEC.Launcher";

    /// <summary>The launcher window: one per user, per-monitor DPI aware, frameless. Returns the exit code.</summary>
    public static unsafe int Run(App app)
    {
        // Asks for per-monitor v2 awareness first; a zero return means it was refused, so the
        // older system-wide DPI awareness is requested instead.
        if (WindowApi.SetProcessDpiAwarenessContext(-4) == IntPtr.Zero) WindowApi.SetProcessDPIAware();
        // The named mutex doubles as the single-instance lock; the error code is read right after
        // this call because it reports whether the name already existed.
        WindowApi.CreateMutexW(IntPtr.Zero, true, ClassName);
        if (WindowApi.GetLastError() == WindowApi.ERROR_ALREADY_EXISTS)
        {
            // Another instance exists, so its window is found by the shared class name and brought
            // forward, and this process returns 0 without creating a window.
            IntPtr other = WindowApi.FindWindowW(ClassName, null);
            if (other != IntPtr.Zero) WindowApi.SetForegroundWindow(other);
            Log.Write("already running");
            return 0;
        }
        // Sets up a single-threaded COM apartment on the UI thread before Click makes any
        // ShellExecuteW call.
        WindowApi.CoInitializeEx(IntPtr.Zero, WindowApi.COINIT_APARTMENTTHREADED);
        _app = app;
        Gfx.Startup();
        _logo = Gfx.LoadImage(Gfx.Resource("logo.png"));
        _sign = Gfx.LoadImage(Gfx.Resource("sign.png"));

        IntPtr hinst = WindowApi.GetModuleHandleW(null);
        // The window procedure is the unmanaged-callable WndProc taken as a function pointer; the
        // class name is copied into native memory because the struct carries it as a raw pointer.
        var wc = new WNDCLASSEXW
        {
            cbSize = Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = (IntPtr)(delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, IntPtr, IntPtr>)&WndProc,
            hInstance = hinst,
            hCursor = WindowApi.LoadCursorW(IntPtr.Zero, new IntPtr(WindowApi.IDC_ARROW)),
            hIcon = WindowApi.LoadImageW(hinst, new IntPtr(WindowApi.IDI_APPLICATION), WindowApi.IMAGE_ICON, 0, 0, WindowApi.LR_DEFAULTSIZE | WindowApi.LR_SHARED),
            lpszClassName = Marshal.StringToHGlobalUni(ClassName),
        };
        // A registration or creation failure is logged with the last error and ends the run with
        // exit code 1.
        if (WindowApi.RegisterClassExW(ref wc) == 0) { Log.Write("RegisterClassExW failed: " + WindowApi.GetLastError()); return 1; }
        // The popup style gives no frame or caption, while the system menu and minimise box keep
        // taskbar minimising working; the initial 960x632 size is corrected once the DPI is known.
        _hwnd = WindowApi.CreateWindowExW(WindowApi.WS_EX_APPWINDOW, ClassName, "DALSATEC Launcher",
            WindowApi.WS_POPUP | WindowApi.WS_SYSMENU | WindowApi.WS_MINIMIZEBOX, 0, 0, 960, 632, IntPtr.Zero, IntPtr.Zero, hinst, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero) { Log.Write("CreateWindowExW failed: " + WindowApi.GetLastError()); return 1; }

        // GetDpiForWindow returns 0 when it cannot answer, so the screen DC's horizontal logical
        // DPI is used instead; if that is also 0, the scale stays 1.
        uint dpi = WindowApi.GetDpiForWindow(_hwnd);
        if (dpi == 0)
        {
            IntPtr dc = WindowApi.GetDC(IntPtr.Zero);
            dpi = (uint)WindowApi.GetDeviceCaps(dc, WindowApi.LOGPIXELSX);
            WindowApi.ReleaseDC(IntPtr.Zero, dc);
        }
        _scale = dpi > 0 ? dpi / 96f : 1f;
        // The window size is the canvas size times the scale, centred on the primary screen; at
        // 120 DPI, a scale of 1.25 gives 1200x790, placed at half of each leftover screen
        // dimension.
        int w = (int)(960 * _scale), h = (int)(632 * _scale);
        WindowApi.SetWindowPos(_hwnd, IntPtr.Zero, (WindowApi.GetSystemMetrics(WindowApi.SM_CXSCREEN) - w) / 2,
            (WindowApi.GetSystemMetrics(WindowApi.SM_CYSCREEN) - h) / 2, w, h, WindowApi.SWP_NOZORDER | WindowApi.SWP_NOACTIVATE);
        // Requests rounded window corners from DWM; the returned status is not inspected.
        int corners = WindowApi.DWMWCP_ROUND;
        WindowApi.DwmSetWindowAttribute(_hwnd, WindowApi.DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));

        // Changed can fire from background threads, so the handler only posts a message; the
        // repaint and restart check then run on the UI thread in Proc.
        app.Changed += () => WindowApi.PostMessageW(_hwnd, WindowApi.WM_APP + 1, IntPtr.Zero, IntPtr.Zero);
        // Timer id 1 is kept apart from id 2, which Proc treats as the close-after-launch timer.
        WindowApi.SetTimer(_hwnd, new IntPtr(1), 40, IntPtr.Zero);   // animation and the offline retry
        WindowApi.ShowWindow(_hwnd, WindowApi.SW_SHOWNORMAL);
        WindowApi.UpdateWindow(_hwnd);
        app.Start(false);
        // Side info loads in the background without being awaited; the token stops it at shutdown.
        _ = Task.Run(() => app.LoadSideInfo(_sideCts.Token));

        // GetMessageW returns 0 on the WM_QUIT posted from WM_DESTROY and -1 on error, and either
        // one ends the loop.
        while (WindowApi.GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            WindowApi.TranslateMessage(ref msg);
            WindowApi.DispatchMessageW(ref msg);
        }
        // On shutdown, side loading stops and the app's work is cancelled, then awaited for at
        // most 3 s with any exception ignored, before exit code 0 is returned.
        _sideCts.Cancel();
        app.Cancel();
        try { app.Wait().Wait(3000); } catch { }
        return 0;
    }

    // ---------- window ----------
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    static IntPtr WndProc(IntPtr h, uint m, IntPtr w, IntPtr l)
    {
        // Exceptions must not cross back into native code from an UnmanagedCallersOnly method, so
        // any failure is logged and the message gets default processing instead.
        try { return Proc(h, m, w, l); }
        catch (Exception ex) { Log.Write("ui: " + ex); return WindowApi.DefWindowProcW(h, m, w, l); }
    }
    static nint Proc(IntPtr h, uint m, IntPtr w, IntPtr l)
    {
        // Reporting the background as erased stops Windows from clearing it before each paint;
        // Paint covers the whole client area anyway.
        if (m == WindowApi.WM_ERASEBKGND)
            return new IntPtr(1);
        if (m == WindowApi.WM_PAINT)
        {
            Paint(h);
            return IntPtr.Zero;
        }
        // Timer 2 is armed only after a successful Play and closes the window 1.5 s later, which
        // ends the message loop.
        if (m == WindowApi.WM_TIMER && w == new IntPtr(2)) { WindowApi.DestroyWindow(h); return IntPtr.Zero; }
        if (m == WindowApi.WM_TIMER)
        {
            // On every 40 ms tick, when no release exists or the app is offline and not busy, a
            // new check starts once 120 s have passed since the last start. For example, LastStart
            // 10 000 ms and now 130 001 ms triggers a retry. The whole window is then invalidated
            // to advance the animations.
            bool offline = _app.NoRelease || _app.P.Phase == Phase.Offline;
            if (offline && !_app.Busy && Environment.TickCount64 - _app.LastStart > 120_000)
                _app.Start(false);
            WindowApi.InvalidateRect(h, IntPtr.Zero, false);
            return IntPtr.Zero;
        }
        if (m == WindowApi.WM_APP + 1)        // refresh request from background work
        {
            // A set RestartWith closes the window and so ends Run's loop; otherwise the change is
            // simply repainted.
            if (_app.RestartWith != null) { WindowApi.DestroyWindow(h); return IntPtr.Zero; }
            WindowApi.InvalidateRect(h, IntPtr.Zero, false);
            return IntPtr.Zero;
        }
        if (m == WindowApi.WM_NCHITTEST)      // custom title bar: frameless with a draggable top
        {
            // lParam carries screen coordinates, which are converted to client pixels and then to
            // canvas units. At scale 1.5, client point (300, 50) becomes (200, 33.3), which lies
            // inside the top 44-unit strip, so it is reported as caption and drags the window.
            // Everything from x 860 rightwards stays client, so the minimise and close buttons at
            // 868 and 914 remain clickable.
            var pt = new POINT { X = WindowApi.LOWORD(l), Y = WindowApi.HIWORD(l) };
            WindowApi.ScreenToClient(h, ref pt);
            float x = pt.X / _scale, y = pt.Y / _scale;
            if (y < 44 && x < 860) return new IntPtr(2);    // HTCAPTION
            return new IntPtr(WindowApi.HTCLIENT);
        }
        if (m == WindowApi.WM_MOUSEMOVE)
        {
            // Leave tracking is requested once per entry so that WM_MOUSELEAVE arrives and can
            // clear the hover.
            if (!_tracking) { var tr = new TRACKMOUSEEVENT { cbSize = Marshal.SizeOf<TRACKMOUSEEVENT>(), dwFlags = WindowApi.TME_LEAVE, hwndTrack = h }; WindowApi.TrackMouseEvent(ref tr); _tracking = true; }
            // Mouse-move coordinates are client pixels; dividing them by the scale matches the
            // canvas-unit rectangles in _hits.
            var id = HitAt(WindowApi.LOWORD(l) / _scale, WindowApi.HIWORD(l) / _scale);
            if (id != _hover) { _hover = id; WindowApi.InvalidateRect(h, IntPtr.Zero, false); }
            return IntPtr.Zero;
        }
        if (m == WindowApi.WM_MOUSELEAVE)
        {
            _tracking = false;
            if (_hover != "") { _hover = ""; WindowApi.InvalidateRect(h, IntPtr.Zero, false); }
            return IntPtr.Zero;
        }
        // Shows the hand cursor only inside the client area over an enabled hit; returning 1 stops
        // default handling from resetting the class arrow cursor.
        if (m == WindowApi.WM_SETCURSOR && WindowApi.LOWORD(l) == WindowApi.HTCLIENT && _hover != "" && Enabled(_hover))
        {
            WindowApi.SetCursor(WindowApi.LoadCursorW(IntPtr.Zero, new IntPtr(WindowApi.IDC_HAND)));
            return new IntPtr(1);
        }
        if (m == WindowApi.WM_LBUTTONUP)
        {
            // Acts on button release over a rectangle recorded in the last frame; releases outside
            // any hit are ignored.
            var id = HitAt(WindowApi.LOWORD(l) / _scale, WindowApi.HIWORD(l) / _scale);
            if (id != "") Click(h, id);
            return IntPtr.Zero;
        }
        if (m == WindowApi.WM_KEYDOWN)
        {
            // Enter behaves like the play button, with the same enabled checks inside Click;
            // Escape minimises the window.
            if ((int)w == 13) Click(h, "play");
            if ((int)w == 27) WindowApi.ShowWindow(h, WindowApi.SW_MINIMIZE);
            return IntPtr.Zero;
        }
        if (m == WindowApi.WM_DPICHANGED)
        {
            // The high word of wParam is the new vertical DPI, and lParam points at the suggested
            // window rectangle. Applying that rectangle resizes the window, and the next Paint
            // reallocates the back buffer to match; moving to a 192 DPI monitor sets the scale to
            // 2.
            _scale = WindowApi.HIWORD(w) / 96f;
            var rc = Marshal.PtrToStructure<RECT>(l);
            WindowApi.SetWindowPos(h, IntPtr.Zero, rc.Left, rc.Top, rc.Right - rc.Left, rc.Bottom - rc.Top, WindowApi.SWP_NOZORDER | WindowApi.SWP_NOACTIVATE);
            return IntPtr.Zero;
        }
        // Posts WM_QUIT so that GetMessageW returns 0 and Run finishes.
        if (m == WindowApi.WM_DESTROY) { WindowApi.PostQuitMessage(0); return IntPtr.Zero; }
        return WindowApi.DefWindowProcW(h, m, w, l);
    }
    /// <summary>
    /// Searches newest first, so where rectangles overlap, the one added later in Render wins;
    /// returns an empty id when nothing is hit.
    /// </summary>
    static string HitAt(float x, float y)
    {
        for (int i = _hits.Count - 1; i >= 0; i--)
            if (_hits[i].r.Contains(x, y)) return _hits[i].id;
        return "";
    }
    /// <summary>
    /// Of all the hit ids, only play can be disabled here; the verify link is disabled by not
    /// registering a hit at all.
    /// </summary>
    static bool Enabled(string id) => id switch { "play" => PlayEnabled(), _ => true };
    /// <summary>
    /// Shows a message in place of the status for 6 s.
    /// </summary>
    static void Toast(string s) { _toast = s; _toastUntil = Environment.TickCount64 + 6000; }

    /// <summary>
    /// Performs the action for a hit id, then repaints so the result shows at once.
    /// </summary>
    static void Click(IntPtr h, string id)
    {
        switch (id)
        {
            case "close": WindowApi.DestroyWindow(h); break;
            case "min": WindowApi.ShowWindow(h, WindowApi.SW_MINIMIZE); break;
            // When the game can be played, Play runs: an error string is shown as a toast, and
            // success arms timer 2 to close the window. Otherwise the check is retried only in
            // retry mode, so clicks during a running check do nothing.
            case "play":
                if (_app.CanPlay)
                {
                    string? err = _app.Play();
                    if (err != null) Toast(err);
                    else WindowApi.SetTimer(h, new IntPtr(2), 1500, IntPtr.Zero);
                }
                else if (RetryMode())
                    _app.Start(false);
                break;
            case "verify":
                // Verification reruns the check with the flag set, and only when the app is idle
                // and a release exists.
                if (!_app.Busy && !_app.NoRelease) _app.Start(true);
                break;
            case "folder":
                // The folder is created first, so opening it works even before anything is
                // installed.
                System.IO.Directory.CreateDirectory(_app.Installer.GameDir);
                WindowApi.ShellExecuteW(IntPtr.Zero, "open", _app.Installer.GameDir, null, null, WindowApi.SW_SHOWNORMAL);
                break;
            case "site": WindowApi.ShellExecuteW(IntPtr.Zero, "open", "https://game.example", null, null, WindowApi.SW_SHOWNORMAL); break;
            default:
                // News ids carry the row index, which is checked against the current list length;
                // only https URLs are opened, so news:2 opens News[2].Url when at least three
                // items exist.
                if (id.StartsWith("news:") && int.TryParse(id.AsSpan(5), out int ni) && ni < _app.News.Count
                   && _app.News[ni].Url.StartsWith("https://"))
                    WindowApi.ShellExecuteW(IntPtr.Zero, "open", _app.News[ni].Url, null, null, WindowApi.SW_SHOWNORMAL);
                break;
        }
        WindowApi.InvalidateRect(h, IntPtr.Zero, false);
    }

    /// <summary>
    /// Retry mode means nothing is running, nothing is playable, a release exists and the phase is
    /// Error, Offline or Idle; in that mode the play button restarts the check.
    /// </summary>
    static bool RetryMode() => !_app.Busy && !_app.CanPlay && !_app.NoRelease
                               && (_app.P.Phase == Phase.Error || _app.P.Phase == Phase.Offline || _app.P.Phase == Phase.Idle);
    static bool PlayEnabled() => _app.CanPlay || RetryMode();

    // ---------- compositing ----------
    static void Paint(IntPtr h)
    {
        // BeginPaint and EndPaint bracket all drawing; the client size is clamped to at least 1
        // pixel so a minimised window still yields a valid bitmap.
        IntPtr dc = WindowApi.BeginPaint(h, out var ps);
        WindowApi.GetClientRect(h, out var rc);
        int pw = Math.Max(1, rc.Right - rc.Left), ph = Math.Max(1, rc.Bottom - rc.Top);
        // The back buffer is reused while the client size stays the same, and replaced only after
        // a resize or DPI change.
        if (_back == IntPtr.Zero || _bw != pw || _bh != ph)
        {
            if (_back != IntPtr.Zero) GdiPlusApi.GdipDisposeImage(_back);
            GdiPlusApi.GdipCreateBitmapFromScan0(pw, ph, 0, PixelFormat32bppPArgb, IntPtr.Zero, out _back);
            _bw = pw; _bh = ph;
        }
        GdiPlusApi.GdipGetImageGraphicsContext(_back, out IntPtr gr);
        // Each frame gets a fresh graphics on the back buffer, set up with the current scale,
        // which receives the full Render before it is deleted.
        var gfx = new Gfx(gr); gfx.Setup(_scale); Render(gfx);
        GdiPlusApi.GdipDeleteGraphics(gr);
        // The finished frame is copied pixel for pixel to the window DC, so the screen is written
        // once per paint.
        GdiPlusApi.GdipCreateFromHDC(dc, out IntPtr screen);
        GdiPlusApi.GdipSetCompositingMode(screen, CompositingModeSourceCopy);
        GdiPlusApi.GdipSetInterpolationMode(screen, InterpolationModeNearestNeighbor);
        GdiPlusApi.GdipDrawImageRectI(screen, _back, 0, 0, pw, ph);
        GdiPlusApi.GdipDeleteGraphics(screen);
        WindowApi.EndPaint(h, ref ps);
    }

    // ---------- layout (canvas 960x632) ----------
    static void Hit(float l, float t, float w, float hh, string id) => _hits.Add((new RectF(l, t, w, hh), id));

    /// <summary>Renders the whole frame; also used by the self-check.</summary>
    public static void Render(Gfx g)
    {
        // Hit rectangles are rebuilt from scratch every frame, so hit testing always matches the
        // layout just drawn.
        _hits.Clear();
        var pr = _app.P;

        // Layers are drawn back to front: background and glows, embers, top bar, logo, server
        // card, news and footer.
        g.Fill(0, 0, 960, 632, 0xFF0B0A08);                     // bg
        g.Glow(345.6f, -60, 820, 560, 0xFF3A2C17, 0.05f);    // corner highlight
        g.Glow(345.6f, 40, 520, 320, 0x30FF9A1E, 0);
        DrawEmbers(g);

        // TopBar
        g.Image(_sign, 18, 11, 25, 22);
        var head15 = Gfx.Head(15);
        string brand = Gfx.Track("DALSATEC");
        g.Text(brand, head15, 52, 12, 200, 22, 0xFFE9E3D4, 0, 0, 1);
        // The second word starts 8 units after the measured width of the first, so the two sit
        // side by side whatever the font metrics.
        float brandW = g.Measure(brand, head15);
        g.Text(Gfx.Track("LAUNCHER"), head15, 52 + brandW + 8, 12, 200, 22, 0xFFF2B705, 0, 0, 1);
        // The window buttons take the top-right 92x40 units, to the right of the 860-unit drag
        // limit used by WM_NCHITTEST.
        Hit(868, 0, 46, 40, "min"); Hit(914, 0, 46, 40, "close");
        if (_hover == "min") g.Fill(868, 0, 46, 40, 0x22FFFFFF);
        if (_hover == "close") g.Fill(914, 0, 46, 40, 0xFFC42B1C);
        g.Line(886, 20.5f, 896, 20.5f, 0xFFA59E8F, 1.4f);
        g.Line(932, 15, 942, 25, _hover == "close" ? 0xFFFFFFFFu : 0xFFA59E8Fu, 1.4f);
        g.Line(932, 25, 942, 15, _hover == "close" ? 0xFFFFFFFFu : 0xFFA59E8Fu, 1.4f);

        // emblem
        if (_logo != IntPtr.Zero) g.Image(_logo, 142, 54, 340, 268.9091f);

        // server card
        DrawServer(g, 32, 336, 560, 160);

        // news
        DrawNews(g, 616, 54, 312, 442);

        // footer
        DrawBottom(g, pr);
    }

    /// <summary>Embers: short orange streaks with a soft glow, animated from the tick count.</summary>
    static void DrawEmbers(Gfx g)
    {
        // t runs from 0 to 1 over every 60 s of tick count. Each ember drifts down 40 units per
        // cycle from its seed height, wrapping at the canvas height of 632, so at t = 0.5 the
        // first seed sits at y 110.
        float t = Environment.TickCount64 % 60000 / 60000f;
        (float x, float y0, float span, float baseA)[] seeds = {
            (880, 90, 120, 0.55f), (60, 470, 90, 0.35f), (560, 20, 70, 0.25f), (930, 300, 60, 0.3f) };
        foreach (var sd in seeds)
        {
            float ph = (sd.y0 + t * 40) % 632;
            uint col = (uint)(sd.baseA * 255) << 24 | 0xFF8A2Au;
            // The soft glow sits at the streak's lower end, one span below where it starts.
            g.Glow(sd.x - 6, ph + sd.span, 26, 26, (uint)(sd.baseA * 120) << 24 | 0xFF9A1Eu, 0);
            // Each streak is six segments that slant 2.8 units left per step, with alpha rising in
            // sixths up to the seed's base alpha; for a base of 0.55, the last segment has alpha
            // 140 of 255.
            for (int s = 0; s < 6; s++)
                g.Line(sd.x + 14 - s * 2.8f, ph + s * sd.span / 6, sd.x + 14 - (s + 1) * 2.8f, ph + (s + 1) * sd.span / 6,
                    (col & 0xFFFFFFu) | (uint)(sd.baseA * 255f * (s + 1) / 6) << 24, 2);
        }
    }

    /// <summary>
    /// Days is indexed by DayOfWeek, where Sunday is 0, and Months by month minus 1.
    /// </summary>
    static readonly string[] Days = { "воскресенье", "понедельник", "вторник", "среда", "четверг", "пятница", "суббота" };
    static readonly string[] Months = { "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

    /// <summary>
    /// Keeps about three significant figures with a comma as the decimal mark: 1536 gives 1536,
    /// 12.345 gives 12,3 and 1.5 gives 1,50. Invariant formatting comes first so there is always a
    /// dot to replace.
    /// </summary>
    internal static string FormatDecimal(double d) => d.ToString(d >= 100 ? "0" : d >= 10 ? "0.0" : "0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
    /// <summary>Local time with UTC offset — wipe and start are event moments (UTC), shown in the
    /// player's own timezone.</summary>
    public static string LocalWhen(long ts)
    {
        // The Unix timestamp is converted to the machine's local zone. The offset shows hours,
        // plus minutes only when they are nonzero, with a Unicode minus for zones behind UTC; an
        // offset of +5:30 prints as UTC+5:30.
        var d = DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime();
        var off = d.Offset;
        string h = off < TimeSpan.Zero ? "−" : "+";
        string z = "UTC" + h + Math.Abs(off.Hours) + (off.Minutes != 0 ? ":" + Math.Abs(off.Minutes).ToString("00") : "");
        return $"{Days[(int)d.DayOfWeek]}, {d.Day} {Months[d.Month - 1]}, {d.Hour:00}:{d.Minute:00} ({z})";
    }

    static void DrawServer(Gfx g, float l, float t, float w, float h)
    {
        var s = _app.Server;
        // Draws the card body, then a hazard stripe clipped to the rounded shape so its corners
        // follow the card, then an outline inset by half a unit for a crisp 1-unit border.
        g.FillRound(l, t, w, h, 6, 0xC7161411);
        g.ClipRound(l, t, w, h, 6);
        g.Hazard(l, t, w, 8, 24, 0xFF14110C, 0xFFF2B705);
        g.NoClip();
        g.StrokeRound(l + .5f, t + .5f, w - 1, h - 1, 6, 0xFF2A2722, 1);

        float x = l + 18, y = t + 22;
        // A null server means the side info has not loaded yet, so only a fixed title and a
        // loading line are shown.
        if (s == null)
        {
            g.Text("Сервер DALSATEC #1", Gfx.Head(20), x, y, w - 36, 30, 0xFFE9E3D4, 0, 0, 1);
            g.Text("Загрузка данных сервера…", Gfx.Body(13, false), x, y + 40, w - 36, 20, 0xFF6E685D, 0, 0, 1);
            return;
        }
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A start time in the future switches the card to pre-launch mode, with a yellow badge, a
        // start countdown and the start time.
        bool soon = s.StartsAt > now;
        g.Text(Gfx.Track(s.Name.ToUpperInvariant()), Gfx.Head(22), x, y - 2, w - 160, 32, 0xFFE9E3D4, 0, 0, 1);
        // Status online, empty or soon shows the online label; any other status is shown
        // uppercased on the same green badge.
        string badge = soon ? "СКОРО" : s.Status is "online" or "" or "soon" ? "ОНЛАЙН" : s.Status.ToUpperInvariant();
        var bf = Gfx.Head(13);
        string bt = Gfx.Track(badge);
        // The badge width is the measured text plus 18 units of padding, right-aligned 18 units
        // inside the card.
        var bs = g.Measure(bt, bf) + 18;
        g.FillRound(l + w - 18 - bs, y + 2, bs, 24, 3, soon ? 0xFFF2B705u : 0xFF7BD36Bu);
        g.Text(bt, bf, l + w - 18 - bs, y + 2, bs, 24, 0xFF120F0A, 1, 1, 1);

        // Chips run left to right with 6-unit gaps; at the first chip that would cross the right
        // padding, the rest are dropped rather than wrapped.
        var chips = new List<string>();
        if (s.Official) chips.Add("Официальный");
        if (s.Mode != "") chips.Add(s.Mode);
        if (s.Region != "") chips.Add(s.Region);
        if (s.Map != "") chips.Add(s.MapSize > 0 ? s.Map + " · " + s.MapSize + " км" : s.Map);
        // A wipe value that starts with the Russian stem for weekly is replaced by a fixed phrase;
        // any other value is prefixed with a wipe label.
        if (s.Wipe != "") chips.Add(s.Wipe.ToLowerInvariant().StartsWith("еженед") ? "Вайп раз в неделю" : "Вайп: " + s.Wipe);
        float cx = x, cy = y + 36;
        var cf = Gfx.Head(12);
        foreach (var cText in chips)
        {
            string cstr = Gfx.Track(cText.ToUpperInvariant());
            float cw = g.Measure(cstr, cf) + 14;
            if (cx + cw > l + w - 18) break;
            g.StrokeRound(cx + .5f, cy + .5f, cw, 22, 3, 0xFF3A352D, 1);
            g.Text(cstr, cf, cx, cy + 1, cw, 22, 0xFFA59E8F, 1, 1, 1);
            cx += cw + 6;
        }

        float ry = y + 62, rx = x;
        string big, sub;
        // Countdown example: 90 061 s before the start gives 1 д 01:01:01, and below one day the
        // day part is left out. Without a pending start, the player count takes precedence over
        // the wipe countdown, which shows days and hours, so 100 000 s prints as 1 д 03 ч.
        if (soon) { big = "ДО СТАРТА"; long d = s.StartsAt - now; sub = (d >= 86400 ? d / 86400 + " д " : "") + $"{d % 86400 / 3600:00}:{d % 3600 / 60:00}:{d % 60:00}"; }
        else if (s.Players >= 0) { big = "ОНЛАЙН"; sub = $"{s.Players}{(s.MaxPlayers > 0 ? " / " + s.MaxPlayers : "")}"; }
        else if (s.WipeNext > now) { big = "ДО ВАЙПА"; long d = s.WipeNext - now; sub = $"{d / 86400} д {d % 86400 / 3600:00} ч"; }
        else { big = ""; sub = ""; }
        // The caption is measured so the large value can start 12 units after it, with a glow
        // behind that value.
        if (big != "")
        {
            var cap = Gfx.Head(13);
            string capS = Gfx.Track(big);
            float capW = g.Measure(capS, cap);
            g.Text(capS, cap, rx, ry + 14, capW + 4, 20, 0xFF6E685D, 0, 0, 1);
            g.Glow(rx + capW + 90, ry + 18, 120, 26, 0x22F2B705, 0);
            g.Text(sub, Gfx.Head(30), rx + capW + 12, ry, 360, 42, 0xFFF2B705, 0, 0, 1);
        }
        // The bottom line shows the local start time, or else the next wipe when one is set, or
        // else nothing.
        string metaT = soon ? "Старт: " + LocalWhen(s.StartsAt) : s.WipeNext > 0 ? "Следующий вайп: " + LocalWhen(s.WipeNext) : "";
        g.Text(metaT, Gfx.Body(13, false), x, t + h - 27, w - 36, 20, 0xFFA59E8F, 0, 0, 1);
    }

    static void DrawNews(Gfx g, float l, float t, float w, float h)
    {
        var headFont = Gfx.Head(15);
        g.Text(Gfx.Track("НОВОСТИ"), headFont, l, t, w, 22, 0xFFF2B705, 0, 0, 1);
        g.Fill(l, t + 28, w, 1, 0xFF2A2722);
        var news = _app.News;
        // An empty news list is treated as still loading.
        if (news.Count == 0)
        {
            g.Text("Загрузка новостей…", Gfx.Body(13, false), l, t + 44, w, 20, 0xFF6E685D, 0, 0, 1);
            return;
        }
        // Rows are 92 units high with 8-unit gaps, and are drawn only while they fit in the panel
        // plus 1 unit. With the panel at top 54 and height 442, that makes four rows, at y 94,
        // 194, 294 and 394.
        float y = t + 40, rowH = 92;
        for (int i = 0; i < news.Count && y + rowH <= t + h + 1; i++, y += rowH + 8)
        {
            var d = news[i];
            // Image bytes are decoded into a GDI+ image on the UI thread at the first paint that
            // needs them, then dropped, so each item is decoded once.
            if (d.ImageHandle == IntPtr.Zero && d.ImageBytes != null)
            {
                d.ImageHandle = Gfx.LoadImage(d.ImageBytes);
                d.ImageBytes = null;
            }
            // Only rows with https links get hover styling and a hit rectangle; the other rows are
            // drawn plain.
            bool hov = _hover == "news:" + i && d.Url.StartsWith("https://");
            g.FillRound(l, y, w, rowH, 4, hov ? 0xE01E1A14u : 0xB3161411u);
            g.StrokeRound(l + .5f, y + .5f, w - 1, rowH - 1, 4, hov ? 0xFFF2B705u : 0xFF2A2722u, 1);
            float tx = l + 12, tw = w - 24;
            // With a thumbnail, a 100-unit cover image clipped to rounded corners takes the left
            // side, and the text shifts 106 units to the right.
            if (d.ImageHandle != IntPtr.Zero)
            {
                g.ClipRound(l + 8, y + 8, 100, rowH - 16, 3);
                g.ImageCover(d.ImageHandle, l + 8, y + 8, 100, rowH - 16);
                g.NoClip();
                tx = l + 118; tw = w - 128;
            }
            // A missing tag falls back to the generic news label, and the date is cut down to
            // day.month.
            string tag = (d.Tag != "" ? d.Tag.ToUpperInvariant() : "НОВОСТЬ") + "  ·  " + ShortDate(d.Date);
            g.Text(Gfx.Track(tag), Gfx.Head(11), tx, y + 8, tw, 16, 0xFFF2B705, 0, 0, 1);
            g.Text(d.Title, Gfx.Body(13, true), tx, y + 25, tw, 36, 0xFFE9E3D4, 0, 0, 2);
            g.Text(d.Text, Gfx.Body(11.5f, false), tx, y + 62, tw, 18, 0xFFA59E8F, 0, 0, 1);
            if (d.Url.StartsWith("https://")) Hit(l, y, w, rowH, "news:" + i);
        }
    }

    /// <summary>
    /// Expects an ISO date with the year first and returns characters 9–10 and 6–7 as day.month;
    /// strings shorter than 10 come back unchanged.
    /// </summary>
    static string ShortDate(string iso) => iso.Length >= 10 ? iso[8..10] + "." + iso[5..7] : iso;

    /// <summary>
    /// Uses binary units with FormatDecimal: 1 610 612 736 bytes gives 1,50 ГБ and 5 000 gives 4,88
    /// КБ. Anything under 1 MiB, even under 1 KiB, is shown in kilobytes.
    /// </summary>
    public static string Size(double b) => b >= 1024d * 1024 * 1024 ? FormatDecimal(b / 1024 / 1024 / 1024) + " ГБ" : b >= 1024 * 1024 ? FormatDecimal(b / 1024 / 1024) + " МБ" : FormatDecimal(b / 1024) + " КБ";
    /// <summary>
    /// Under 60 s reads as less than a minute. Under an hour, minutes are rounded up, so 90 s gives
    /// 2 мин. Longer times show whole hours and minutes, so 3 900 s gives 1 ч 05 мин.
    /// </summary>
    static string Eta(double s) => s < 60 ? "меньше минуты" : s < 3600 ? $"{(int)Math.Ceiling(s / 60)} мин" : $"{(int)(s / 3600)} ч {(int)(s % 3600 / 60):00} мин";

    static void DrawBottom(Gfx g, Progress pr)
    {
        const float top = 512;
        g.Fill(0, top, 960, 632 - top, 0xF00D0B09);
        g.Hazard(0, top, 960, 6, 24, 0xFF14110C, 0xD9F2B705);
        float l = 32, cw = 640;
        var phase = pr.Phase;
        bool err = phase == Phase.Error;
        // A toast overrides the progress status until its 6 s run out; after that, the status
        // returns with no cleanup needed.
        string status = _toast != "" && Environment.TickCount64 < _toastUntil ? _toast : pr.Status;
        g.Text(status, Gfx.Head(19), l, top + 16, cw - 250, 28, err ? 0xFFF0634Au : 0xFFE9E3D4u, 0, 0, 1);
        // Done and Total are 64-bit counters written by background work, read through Interlocked
        // so each read is atomic.
        long done = Interlocked.Read(ref pr.Done), total = Interlocked.Read(ref pr.Total);
        string det = "";
        if (phase == Phase.Downloading && total > 0)
        {
            det = Size(done) + " из " + Size(total);
            // Speed is in bytes per second. The ETA is shown only above 1 KiB/s, which also keeps
            // the division away from zero, and the remaining bytes are clamped at 0.
            if (pr.Speed > 1024) det += "  ·  " + Size(pr.Speed) + "/с  ·  осталось " + Eta(Math.Max(0, total - done) / pr.Speed);
        }
        else if (phase == Phase.Checking && total > 0) det = $"{(int)(pr.Fraction * 100)} %";
        else if (phase == Phase.Ready && _app.CurrentManifest != null) det = "Размер игры " + Size(_app.CurrentManifest.TotalSize);
        g.Text(det, Gfx.Body(12.5f, false), l + cw - 320, top + 22, 320, 20, 0xFFA59E8F, 2, 0, 1);

        // progress bar
        float by = top + 50;
        g.FillRound(l, by, cw, 12, 6, 0xFF221E18);
        // Ready and Launching show a full bar, Checking and Downloading use the progress fraction,
        // and every other phase shows an empty track.
        float frac = phase switch { Phase.Ready or Phase.Launching => 1, Phase.Checking or Phase.Downloading => (float)pr.Fraction, _ => 0 };
        if (phase == Phase.Manifest)
        {
            // indeterminate: a short orange bar gliding along the track
            float tt = Environment.TickCount64 % 1400 / 1400f;
            // The manifest phase has no fraction, so a 160-unit bar sweeps across the track every
            // 1.4 s, clipped to it; at half a cycle it spans x 272 to 432.
            float bx = l + (cw + 160) * tt - 160;
            float x0 = Math.Max(l, bx), x1 = Math.Min(l + cw, bx + 160);
            if (x1 > x0) g.HGradientRound(x0, by, x1 - x0, 12, 6, 0x00F2B705u, 0xFFF2B705u);
        }
        else if (frac > 0)
        {
            // The filled part is at least 12 units wide, the bar's height, so its 6-unit rounded
            // ends always fit; the glow sits at the leading edge.
            float bw = Math.Max(12, cw * frac);
            g.Glow(l + bw, by + 6, 40, 14, 0x55F2B705, 0);
            g.HGradientRound(l, by, bw, 12, 6, err ? 0xFF8A3A22u : 0xFFC98F00u,
                err ? 0xFFF0634Au : 0xFFFFD23Au);
        }
        g.Text(pr.Detail, Gfx.Body(12, false), l, by + 19, cw, 18, 0xFF6E685D, 0, 0, 1);

        // links
        float y = top + 92;
        float x = l;
        var lf = Gfx.Body(12.5f, false);
        foreach (var (id, label) in new[] { ("verify", "Проверить файлы"), ("folder", "Папка игры"), ("site", "game.example") })
        {
            // Verify is greyed out and gets no hit rectangle while the app is busy or has no
            // release, so it neither highlights nor takes clicks.
            bool dis = id == "verify" && (_app.Busy || _app.NoRelease);
            float lw = g.Measure(label, lf);
            g.Text(label, lf, x, y, lw + 4, 18, dis ? 0xFF4A453Du : _hover == id ? 0xFFFFD23Au : 0xFFA59E8Fu, 0, 0, 1);
            if (_hover == id && !dis) g.Fill(x, y + 17, lw, 1, 0xFFFFD23A);
            if (!dis) Hit(x, y - 2, lw + 4, 22, id);
            // Each link advances x by its measured width plus 22 units.
            x += lw + 22;
        }
        // The installed game version is appended only when the install state records one.
        string ver = "Лаунчер " + Program.Version + (_app.Installer.State.Version != "" ? "  ·  Игра " + _app.Installer.State.Version : "");
        g.Text(ver, Gfx.Body(11.5f, false), 600, y + 1, 328, 18, 0xFF5E584E, 2, 0, 1);

        // play button
        float px = 704, py = top + 24, pw = 224, ph = 62;
        // Label priority is: playable, no release yet, retry, download percent, launching, and
        // otherwise checking.
        bool enabled = PlayEnabled();
        string playText;
        if (_app.CanPlay) playText = "ИГРАТЬ";
        else if (_app.NoRelease && !_app.Busy) playText = "СКОРО";
        else if (RetryMode()) playText = "ПОВТОРИТЬ";
        else if (phase == Phase.Downloading) playText = $"{(int)(pr.Fraction * 100)} %";
        else if (phase == Phase.Launching) playText = "ЗАПУСК";
        else playText = "ПРОВЕРКА";
        // Hovering brightens the button and lifts it 2 units above a fixed dark shadow; the 3-unit
        // darkening at the bottom is clipped to the rounded shape.
        bool hot = _hover == "play" & enabled;
        uint fill = !enabled ? 0xFF5A4710u : hot ? 0xFFFFD23Au : 0xFFF2B705u;
        float lift = hot ? 2 : 0;
        if (enabled) g.Glow(px + pw / 2, py + ph / 2, pw * 0.75f, ph, hot ? 0x50F2B705u : 0x30F2B705u, 0);
        g.FillRound(px, py + 2, pw, ph, 4, 0x80000000);
        g.FillRound(px, py - lift, pw, ph, 4, fill);
        g.ClipRound(px, py - lift, pw, ph, 4);
        g.Fill(px, py - lift + ph - 3, pw, 3, 0x2E000000);
        g.NoClip();
        // Labels longer than 7 characters use the smaller size-22 font so they fit the 224-unit
        // button.
        g.Text(Gfx.Track(playText), Gfx.Head(playText.Length > 7 ? 22 : 28), px, py - lift, pw, ph, enabled ? 0xFF120F0Au : 0xFF2A2210u, 1, 1, 1);
        // The hit is registered even when the button is disabled; Enabled and Click apply the
        // checks, so a disabled button shows no hand cursor and its clicks do nothing.
        Hit(px, py, pw, ph, "play");
    }
}
