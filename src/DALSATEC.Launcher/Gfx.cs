/*
 * Wraps a live GDI+ Graphics handle with the launcher's drawing primitives and keeps process-wide
 * GDI+ state: the heading and body font families, a shared string format and a cache of created
 * fonts. Startup must run once before Head, Body or Measure are used, because it fills those
 * statics. It loads the embedded heading font, picks the first installed body family, and falls
 * back to the generic sans-serif for body text and to the body family for headings. Each frame a
 * Gfx is built around a Graphics and Setup sets quality and scale. After that, each drawing method
 * creates and deletes its own brushes, pens and paths within the call.
 */
using System.Runtime.InteropServices;

namespace Dalsatec.Launcher;

// Drawing surface: a live GDI+ Graphics plus the shared vector primitives
// (rounded rects, gradients, measured/clipped text).
public sealed class Gfx
{
    /// <summary>
    /// Nothing here releases the Graphics, so whoever created it keeps ownership.
    /// </summary>
    public IntPtr GraphicsHandle;
    public Gfx(IntPtr gr) => GraphicsHandle = gr;

    // ---- process-wide GDI+ ----
    static IntPtr _coll, _head, _body, _fmt;
    static bool _ready;
    /// <summary>
    /// The key is family, size and style; sizes are compared exactly, so 12f and 12.5f each get
    /// their own font.
    /// </summary>
    static readonly Dictionary<(IntPtr, float, int), IntPtr> _fonts = new();

    public static void Startup()
    {
        // Repeat calls return at once, so GDI+ starts only once per process.
        if (_ready) return;
        var inp = new GdiplusStartupInput { GdiplusVersion = 1 };
        // The startup token is discarded, and a non-zero status throws through GdiStatus.Check.
        GdiStatus.Check(GdiPlusApi.GdiplusStartup(out _, ref inp, IntPtr.Zero), "GdiplusStartup");
        _head = LoadHeadFont();
        // The first name that creates a family wins; a failed attempt resets _body, so an unused
        // handle is never kept.
        foreach (var n in new[] { "Segoe UI", "Tahoma", "Arial", "DejaVu Sans" })
            if (GdiPlusApi.GdipCreateFontFamilyFromName(n, IntPtr.Zero, out _body) == 0) break;
            else _body = IntPtr.Zero;
        if (_body == IntPtr.Zero) GdiPlusApi.GdipGetGenericFontFamilySansSerif(out _body);
        if (_head == IntPtr.Zero) _head = _body;
        GdiPlusApi.GdipCreateStringFormat(0x00004800, 0, out _fmt);
        _ready = true;
    }

    static IntPtr LoadHeadFont()
    {
        // A missing resource throws FileNotFoundException, which escapes from Startup.
        var data = Resource("sf_oswald.ttf");
        // The first attempt loads from memory and the second from a temp file; a failure at any
        // step moves on to the next attempt.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (GdiPlusApi.GdipNewPrivateFontCollection(out var coll) != 0) continue;
            int rc;
            if (attempt == 0)
            {
                // The font bytes are copied into an unmanaged buffer that the collection reads
                // from.
                var p = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, p, data.Length);
                rc = GdiPlusApi.GdipPrivateAddMemoryFont(coll, p, data.Length);
            }
            else
            {
                // Some machines refuse GDI+ fonts from memory: stage to temp.
                var path = Path.Combine(Path.GetTempPath(), "dalsatec_oswald_" + data.Length + ".ttf");
                // The file name carries the data length, and the file is rewritten only when it is
                // missing or its size differs; a write failure abandons this attempt.
                try { if (!File.Exists(path) || new FileInfo(path).Length != data.Length) File.WriteAllBytes(path, data); }
                catch (Exception e) { Log.Write("font file: " + e.Message); continue; }
                rc = GdiPlusApi.GdipPrivateAddFontFile(coll, path);
            }
            GdiPlusApi.GdipGetFontCollectionFamilyCount(coll, out int count);
            IntPtr fam = IntPtr.Zero;
            string name = "";
            if (count > 0)
            {
                var fams = new IntPtr[count];
                GdiPlusApi.GdipGetFontCollectionFamilyList(coll, count, fams, out _);
                fam = fams[0];
                // The family name is read only for the log line and is capped by this 32-char
                // buffer.
                var nb = new char[32];
                GdiPlusApi.GdipGetFamilyName(fam, nb, 0);
                name = new string(nb).TrimEnd('\0');
            }
            Log.Write($"font {(attempt == 0 ? "memory" : "file")}: add={rc} families={count} '{name}'");
            // A 20-pixel test font proves the family is usable before the collection is kept; a
            // family that fails this test falls through to the next attempt.
            if (fam != IntPtr.Zero && GdiPlusApi.GdipCreateFont(fam, 20f, 0, 2, out var test) == 0)
            {
                GdiPlusApi.GdipDeleteFont(test);
                _coll = coll;
                return fam;
            }
        }
        // A zero result makes Startup use the body family for headings.
        return IntPtr.Zero;
    }

    public static byte[] Resource(string name)
    {
        using var s = typeof(Gfx).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException(name);
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns zero if either the stream or the bitmap fails; Image and ImageCover skip zero
    /// handles.
    /// </summary>
    public static IntPtr LoadImage(byte[] data)
    {
        var ms = WindowApi.SHCreateMemStream(data, (uint)data.Length);
        if (ms == IntPtr.Zero) return IntPtr.Zero;
        if (GdiPlusApi.GdipCreateBitmapFromStream(ms, out var bmp) == 0) return bmp;
        return IntPtr.Zero;
    }

    public static (float W, float H) Size(IntPtr bmp)
    {
        GdiPlusApi.GdipGetImageWidth(bmp, out var w);
        GdiPlusApi.GdipGetImageHeight(bmp, out var h);
        return (w, h);
    }

    // ---- per-frame ----
    public void Setup(float scale)
    {
        GdiPlusApi.GdipSetSmoothingMode(GraphicsHandle, 4);       // AntiAlias
        GdiPlusApi.GdipSetTextRenderingHint(GraphicsHandle, 4);   // AntiAliasGridFit
        GdiPlusApi.GdipSetInterpolationMode(GraphicsHandle, 7);   // HighQualityBicubic
        GdiPlusApi.GdipSetPixelOffsetMode(GraphicsHandle, 4);     // Half
        // Scaling composes with the current transform, so without this reset a scale of 2 applied
        // on two frames would become 4.
        GdiPlusApi.GdipResetWorldTransform(GraphicsHandle);
        GdiPlusApi.GdipScaleWorldTransform(GraphicsHandle, scale, scale, 0);
    }

    public static IntPtr Head(float s) => Font(_head, s, 0);
    public static IntPtr Body(float s, bool bold = false) => Font(_body, s, bold ? 1 : 0);
    /// <summary>
    /// Cached fonts are never deleted and are shared by every caller, so callers must not delete
    /// the handles returned by Head or Body.
    /// </summary>
    static IntPtr Font(IntPtr fam, float s, int style)
    {
        if (_fonts.TryGetValue((fam, s, style), out var f)) return f;
        GdiPlusApi.GdipCreateFont(fam, s, style, 2, out f); // 2 = pixel units
        _fonts[(fam, s, style)] = f;
        return f;
    }

    public void Fill(float x, float y, float w, float h, uint argb)
    {
        GdiPlusApi.GdipCreateSolidFill(argb, out var br);
        GdiPlusApi.GdipFillRectangle(GraphicsHandle, br, x, y, w, h);
        GdiPlusApi.GdipDeleteBrush(br);
    }

    public void HGradientRound(float x, float y, float w, float h, float r, uint left, uint right)
    {
        // Nothing is drawn for zero or negative width.
        if (w <= 0) return;
        // The gradient endpoints sit 1 px outside each side so the end colours reach the rounded
        // edges; only x matters, which makes the gradient horizontal.
        var p1 = new PointF(x - 1, 0); var p2 = new PointF(x + w + 1, 0);
        GdiPlusApi.GdipCreateLineBrush(ref p1, ref p2, left, right, 0, out var br);
        var path = RoundPath(x, y, w, h, r);
        GdiPlusApi.GdipFillPath(GraphicsHandle, br, path);
        GdiPlusApi.GdipDeletePath(path); GdiPlusApi.GdipDeleteBrush(br);
    }

    // soft radial glow: centre colour → transparent edge
    public void Glow(float cx, float cy, float rx, float ry, uint rgba, float squash = 0)
    {
        GdiPlusApi.GdipCreatePath(0, out var path);
        GdiPlusApi.GdipAddPathEllipse(path, cx - rx, cy - ry, rx * 2, ry * 2);
        GdiPlusApi.GdipCreatePathGradientFromPath(path, out var br);
        GdiPlusApi.GdipSetPathGradientCenterColor(br, rgba);
        // The edge keeps the centre's colour with alpha cleared, so 0x80FF8800 fades to 0x00FF8800
        // and no dark fringe appears.
        uint[] surround = { (rgba & 0x00FFFFFFu) };
        int n = 1;
        GdiPlusApi.GdipSetPathGradientSurroundColorsWithCount(br, surround, ref n);
        // A positive squash widens the solid centre region; 0 keeps the default focus.
        if (squash > 0) GdipSetPathGradientFocusScales(br, squash, squash);
        GdiPlusApi.GdipFillPath(GraphicsHandle, br, path);
        GdiPlusApi.GdipDeleteBrush(br); GdiPlusApi.GdipDeletePath(path);
    }

    [DllImport("gdiplus.dll")]
    static extern int GdipSetPathGradientFocusScales(IntPtr p, float x, float y);

    public static IntPtr RoundPath(float x, float y, float w, float h, float r)
    {
        GdiPlusApi.GdipCreatePath(0, out var p);
        // The radius is clamped to half the shorter side: for w=100, h=20, r=30 it becomes 10,
        // making the short ends fully round.
        r = Math.Min(r, Math.Min(w, h) / 2f);
        const float TA = 180f;
        // Radii of 0.5 or less use near-zero arcs at each corner, which gives square corners while
        // keeping the path's shape.
        if (r <= 0.5f)
        {
            GdiPlusApi.GdipAddPathArc(p, x, y, 0.01f, 0.01f, TA, 90);
            GdiPlusApi.GdipAddPathArc(p, x + w, y, 0.01f, 0.01f, TA + 90, 90);
            GdiPlusApi.GdipAddPathArc(p, x + w, y + h, 0.01f, 0.01f, 0, 90);
            GdiPlusApi.GdipAddPathArc(p, x, y + h, 0.01f, 0.01f, 90, 90);
        }
        else
        {
            var d = r * 2;
            GdiPlusApi.GdipAddPathArc(p, x, y, d, d, TA, 90);
            GdiPlusApi.GdipAddPathArc(p, x + w - d, y, d, d, TA + 90, 90);
            GdiPlusApi.GdipAddPathArc(p, x + w - d, y + h - d, d, d, 0, 90);
            GdiPlusApi.GdipAddPathArc(p, x, y + h - d, d, d, 90, 90);
        }
        // Closing the figure joins the last arc back to the first, adding the left edge.
        GdiPlusApi.GdipClosePathFigure(p);
        return p;
    }

    public void FillRound(float x, float y, float w, float h, float r, uint rgba)
    {
        var p = RoundPath(x, y, w, h, r);
        GdiPlusApi.GdipCreateSolidFill(rgba, out var br);
        GdiPlusApi.GdipFillPath(GraphicsHandle, br, p);
        GdiPlusApi.GdipDeleteBrush(br); GdiPlusApi.GdipDeletePath(p);
    }

    public void StrokeRound(float x, float y, float w, float h, float r, uint argb, float width = 1f)
    {
        var p = RoundPath(x, y, w, h, r);
        GdiPlusApi.GdipCreatePen1(argb, width, 0, out var pen);
        GdiPlusApi.GdipDrawPath(GraphicsHandle, pen, p);
        GdiPlusApi.GdipDeletePen(pen); GdiPlusApi.GdipDeletePath(p);
    }

    public void Line(float x1, float y1, float x2, float y2, uint argb, float width = 1f)
    {
        GdiPlusApi.GdipCreatePen1(argb, width, 0, out var pen);
        GdiPlusApi.GdipDrawLine(GraphicsHandle, pen, x1, y1, x2, y2);
        GdiPlusApi.GdipDeletePen(pen);
    }

    public void Poly(uint argb, params PointF[] pts)
    {
        GdiPlusApi.GdipCreateSolidFill(argb, out var br);
        GdiPlusApi.GdipFillPolygon(GraphicsHandle, br, pts, pts.Length, 0);
        GdiPlusApi.GdipDeleteBrush(br);
    }

    public void Hazard(float x, float y, float w, float h, float band = 24f,
        uint dark = 0xFF14110C, uint stripe = 0xFFF2B705)
    {
        // Clipping keeps the slanted stripes inside the rectangle.
        GdiPlusApi.GdipSetClipRect(GraphicsHandle, x, y, w, h, 0);
        Fill(x, y, w, h, stripe);
        float half = band / 2f;
        // Each dark quad spans half a band and leans left by h at the bottom; starting at x - h -
        // band ensures the leaning shapes still cover the left edge.
        for (float s = x - h - band; s < x + w + band; s += band)
            Poly(dark, new PointF(s + half, y), new PointF(s + band, y), new PointF(s + band - h, y + h), new PointF(s + half - h, y + h));
        // Any clip set earlier, such as by ClipRound, is cleared here as well.
        GdiPlusApi.GdipResetClip(GraphicsHandle);
    }

    public void ClipRound(float x, float y, float w, float h, float r)
    {
        var p = RoundPath(x, y, w, h, r);
        // The rounded clip stays in force until NoClip or Hazard resets it.
        GdiPlusApi.GdipSetClipPath(GraphicsHandle, p, 0);
        GdiPlusApi.GdipDeletePath(p);
    }
    public void NoClip() => GdiPlusApi.GdipResetClip(GraphicsHandle);

    /// <summary>
    /// Adds hair spaces between characters and doubles them around spaces: "AB C" becomes
    /// A,hs,B,hs,hs,space,hs,hs,C.
    /// </summary>
    public static string Track(string s) => string.Join("\u200A", s.ToCharArray()).Replace("\u200A \u200A", "\u200A\u200A \u200A\u200A");

    public void Text(string s, IntPtr font, float x, float y, float w, float h, uint argb,
        int align = 0 /*left*/, int valign = 0 /*top*/, int trim = 1 /*ellipsis*/)
    {
        if (string.IsNullOrEmpty(s)) return;
        // A fresh format is built for each call, so the alignment and trimming settings do not
        // touch the shared _fmt.
        GdiPlusApi.GdipCreateStringFormat(trim == 1 ? 0x00005800 : 0x00002800, 0, out var fmt);
        GdiPlusApi.GdipSetStringFormatAlign(fmt, align);
        GdiPlusApi.GdipSetStringFormatLineAlign(fmt, valign);
        GdiPlusApi.GdipSetStringFormatTrimming(fmt, trim == 1 ? 3 : 4);
        GdiPlusApi.GdipCreateSolidFill(argb, out var br);
        var r = new RectF(x, y, w, h);
        GdiPlusApi.GdipDrawString(GraphicsHandle, s, s.Length, font, ref r, fmt, br);
        GdiPlusApi.GdipDeleteBrush(br); GdiPlusApi.GdipDeleteStringFormat(fmt);
    }

    public float Measure(string s, IntPtr font)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // The large layout box keeps the string on one line, so the result is its single-line
        // width.
        var r = new RectF(0, 0, 10000, 1000);
        GdiPlusApi.GdipMeasureString(GraphicsHandle, s, s.Length, font, ref r, _fmt, out var o, out _, out _);
        return o.Width;
    }

    public void Image(IntPtr bmp, float x, float y, float w, float h)
    {
        if (bmp != IntPtr.Zero) GdiPlusApi.GdipDrawImageRect(GraphicsHandle, bmp, x, y, w, h);
    }

    // CSS object-fit: cover, cropped around the centre.
    public void ImageCover(IntPtr bmp, float x, float y, float w, float h)
    {
        if (bmp == IntPtr.Zero) return;
        var (iw, ih) = Size(bmp);
        if (iw <= 0 || ih <= 0) return;
        // Scales by the larger ratio, then takes a centred source crop: a 400x200 image in 100x100
        // gives s=0.5 and a 200x200 crop starting at (100,0).
        float s = Math.Max(w / iw, h / ih);
        float sw = w / s, sh = h / s;
        GdiPlusApi.GdipDrawImageRectRect(GraphicsHandle, bmp, x, y, w, h,
            (iw - sw) / 2f, (ih - sh) / 2f, sw, sh, 2, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }
}

internal static class GdiStatus
{
    public static void Check(int rc, string what)
    {
        // Any non-zero status throws, and the message names the failing call and the status code.
        if (rc != 0) throw new Exception(what + " failed: GDI+ status " + rc);
    }
}

public struct RectF
{
    public float X, Y, Width, Height;
    public RectF(float x, float y, float w, float h) { X = x; Y = y; Width = w; Height = h; }
    /// <summary>
    /// The right and bottom edges are excluded: with X=0 and Width=10, 9.99 is inside and 10 is
    /// not.
    /// </summary>
    public bool Contains(float px, float py) => px >= X && py >= Y && px < X + Width && py < Y + Height;
}

public struct PointF
{
    public float X, Y;
    public PointF(float x, float y) { X = x; Y = y; }
}
