/*
 * Converts a WPF Drawing tree into one SVG string. Write resets the per-call buffers and walks the
 * tree through Draw, which writes visible elements into _body while clip paths and glyph outlines
 * go into _defs; the two are then spliced into a single svg element. Glyph outlines are cached
 * across calls by font, glyph and size, run markup is cached per GlyphRun, and bitmaps are encoded
 * once per BitmapSource as PNG data URIs. Element ids carry the caller's prefix, and unsupported
 * drawings or brushes throw NotSupportedException.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;

namespace BridaLor.Vision.Browser;

internal sealed class VisionSvgWriter
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats with at most four decimals in invariant culture, so 1.23456 becomes "1.2346" and 2.0
    /// becomes "2".
    /// </summary>
    private static string N(double value) => value.ToString("0.####", Invariant);

    /// <summary>
    /// Emits the six values in SVG matrix(a b c d e f) order: M11, M12, M21, M22, then the
    /// translation.
    /// </summary>
    private static string MatrixText(Matrix m) =>
        $"matrix({N(m.M11)} {N(m.M12)} {N(m.M21)} {N(m.M22)} {N(m.OffsetX)} {N(m.OffsetY)})";

    /// <summary>
    /// Fragment conformance lets several sibling elements be written without a root, and the
    /// declaration is omitted because the text is spliced into a larger string.
    /// </summary>
    private static XmlWriter Writer(StringBuilder builder) =>
        XmlWriter.Create(builder, new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            ConformanceLevel = ConformanceLevel.Fragment
        });

    /// <summary>
    /// Markup holds the run's use elements, and Shapes holds the prefixed ids and path data that
    /// this markup references.
    /// </summary>
    private sealed record GlyphAsset(string Markup, (string Id, string Data)[] Shapes);
    /// <summary>
    /// Maps font URI, glyph index and em size to an unprefixed id and outline data. It survives
    /// across Write calls until it passes 4096 entries.
    /// </summary>
    private readonly Dictionary<(string Font, ushort Glyph, double Size), (string Id, string Data)> _glyphs = new();
    /// <summary>
    /// Cached markup already contains prefixed ids, so it is only valid for the prefix that was
    /// active when it was built.
    /// </summary>
    private readonly ConditionalWeakTable<GlyphRun, GlyphAsset> _glyphRuns = new();
    private sealed record ImageAsset(string Uri);
    private readonly ConditionalWeakTable<BitmapSource, ImageAsset> _images = new();
    private readonly StringBuilder _body = new();
    private readonly StringBuilder _defs = new();
    /// <summary>
    /// Shape ids already defined in _defs during the current Write.
    /// </summary>
    private readonly HashSet<string> _usedGlyphs = new();
    private XmlWriter _xml;
    private string _prefix = "";
    private int _id;

    public string Write(Drawing drawing, string prefix, double width, double height)
    {
        // Clearing _glyphs restarts ids at g0, so run markup that points at old ids must be
        // dropped with it. A prefix change alone only invalidates the run markup.
        if (_glyphs.Count > 4096) { _glyphs.Clear(); _glyphRuns.Clear(); }
        else if (_prefix != prefix) _glyphRuns.Clear();
        _body.Clear(); _defs.Clear(); _usedGlyphs.Clear();
        // _xml and the local both refer to the writer on _body, which is disposed when the method
        // ends.
        _prefix = prefix; _id = 0; using var xml = _xml = Writer(_body);
        Draw(drawing);
        // Flushing before reading _body is needed because the writer buffers its output.
        xml.Flush();
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {N(width)} {N(height)}\" width=\"{N(width)}\" height=\"{N(height)}\"><defs>{_defs}</defs>{_body}</svg>";
    }

    private void Draw(Drawing drawing)
    {
        if (drawing is DrawingGroup group)
        {
            _xml.WriteStartElement("g");
            if (group.Transform is { } transform && !transform.Value.IsIdentity) _xml.WriteAttributeString("transform", MatrixText(transform.Value));
            if (group.Opacity != 1) _xml.WriteAttributeString("opacity", N(group.Opacity));
            if (group.ClipGeometry is { } clip)
            {
                var id = _prefix + "c" + _id++;
                // Path leaves the path element open, so the two end calls close both path and
                // clipPath. The clip id draws on the same per-call counter.
                using (var defs = Writer(_defs)) { defs.WriteStartElement("clipPath"); defs.WriteAttributeString("id", id); defs.WriteAttributeString("clipPathUnits", "userSpaceOnUse"); Path(defs, clip); defs.WriteEndElement(); defs.WriteEndElement(); }
                _xml.WriteAttributeString("clip-path", "url(#" + id + ")");
            }
            if (group.OpacityMask is not null) throw new NotSupportedException("Drawing opacity mask");
            foreach (var child in group.Children) Draw(child); _xml.WriteEndElement(); return;
        }
        if (drawing is GeometryDrawing geometry)
        {
            // Path leaves the element open so that Paint can add fill attributes before it is
            // closed.
            if (geometry.Brush is { } fill) { Path(_xml, geometry.Geometry); Paint(fill); _xml.WriteEndElement(); }
            if (geometry.Pen is { Brush: { } stroke, Thickness: > 0 } pen)
            {
                // A native SVG stroke is used only when one cap value fits both ends and the
                // dashes, the cap is not Triangle, and the geometry has no transform, because a
                // transform attribute on the path would also scale the stroke. In all other cases
                // the pen outline is widened and filled.
                if (pen.StartLineCap == pen.EndLineCap && pen.StartLineCap != PenLineCap.Triangle && (pen.DashStyle.Dashes.Count == 0 || pen.DashCap == pen.StartLineCap) && geometry.Geometry.Transform is not { Value.IsIdentity: false })
                {
                    Path(_xml, geometry.Geometry); _xml.WriteAttributeString("fill", "none"); Paint(stroke, "stroke"); _xml.WriteAttributeString("stroke-width", N(pen.Thickness));
                    // Flat, and any other value, maps to butt.
                    _xml.WriteAttributeString("stroke-linecap", pen.StartLineCap switch { PenLineCap.Square => "square", PenLineCap.Round => "round", _ => "butt" });
                    _xml.WriteAttributeString("stroke-linejoin", pen.LineJoin.ToString().ToLowerInvariant());
                    _xml.WriteAttributeString("stroke-miterlimit", N(pen.MiterLimit));
                    if (pen.DashStyle.Dashes.Count > 0)
                    {
                        // WPF dash lengths are multiples of the thickness: dashes {2,1} at
                        // thickness 3 give "6 3", and an offset of 1 gives a dashoffset of -3.
                        _xml.WriteAttributeString("stroke-dasharray", string.Join(" ", pen.DashStyle.Dashes.Select(d => N(d * pen.Thickness))));
                        _xml.WriteAttributeString("stroke-dashoffset", N(-pen.DashStyle.Offset * pen.Thickness));
                    }
                    _xml.WriteEndElement();
                }
                else { Path(_xml, geometry.Geometry.GetWidenedPathGeometry(pen)); Paint(stroke); _xml.WriteEndElement(); }
            }
            return;
        }
        if (drawing is GlyphRunDrawing text) { Glyphs(text); return; }
        if (drawing is ImageDrawing images)
        {
            switch (images.ImageSource)
            {
                case BitmapSource bitmap:
                    // The weak table encodes each BitmapSource once and reuses its data URI for
                    // later draws.
                    var image = _images.GetValue(bitmap, static source =>
                    {
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(source));
                        using var stream = new MemoryStream();
                        encoder.Save(stream);
                        return new("data:image/png;base64," + Convert.ToBase64String(stream.ToArray()));
                    });
                    _xml.WriteStartElement("image");
                    _xml.WriteAttributeString("href", image.Uri);
                    _xml.WriteAttributeString("x", N(images.Rect.X));
                    _xml.WriteAttributeString("y", N(images.Rect.Y));
                    _xml.WriteAttributeString("width", N(images.Rect.Width));
                    _xml.WriteAttributeString("height", N(images.Rect.Height));
                    // Stretches the bitmap to fill Rect exactly rather than letting SVG keep its
                    // aspect ratio.
                    _xml.WriteAttributeString("preserveAspectRatio", "none");
                    _xml.WriteEndElement();
                    break;
                // Scales and shifts the drawing's bounds onto Rect. For example, bounds
                // (10,10,20,20) into rect (0,0,40,40) gives a scale of 2 and an offset of 0 - 10*2
                // = -20, so x 10 lands at 0.
                case DrawingImage svg when svg.Drawing.Bounds is { IsEmpty: false, Width: > 0, Height: > 0 } bounds:
                    _xml.WriteStartElement("g");
                    _xml.WriteAttributeString("transform", MatrixText(new Matrix(images.Rect.Width / bounds.Width, 0, 0, images.Rect.Height / bounds.Height, images.Rect.X - bounds.X * images.Rect.Width / bounds.Width, images.Rect.Y - bounds.Y * images.Rect.Height / bounds.Height)));
                    Draw(svg.Drawing); _xml.WriteEndElement(); break;
                // A DrawingImage with empty or zero-size bounds writes nothing.
                case DrawingImage: break;
                default: throw new NotSupportedException("Vision shared drawing: " + drawing.GetType().Name);
            }
            return;
        }
        throw new NotSupportedException("Vision shared drawing: " + drawing.GetType().Name);
    }

    /// <summary>
    /// Callers must add paint attributes and close the element. Both fill-rule and clip-rule are
    /// set so the same path works inside a clipPath.
    /// </summary>
    private static void Path(XmlWriter xml, Geometry geometry)
    {
        var path = PathGeometry.CreateFromGeometry(geometry);
        xml.WriteStartElement("path");
        xml.WriteAttributeString("d", path.Figures.ToString(Invariant));
        xml.WriteAttributeString("fill-rule", path.FillRule == FillRule.EvenOdd ? "evenodd" : "nonzero");
        xml.WriteAttributeString("clip-rule", path.FillRule == FillRule.EvenOdd ? "evenodd" : "nonzero");
        if (path.Transform is { } transform && !transform.Value.IsIdentity) xml.WriteAttributeString("transform", MatrixText(transform.Value));
    }

    /// <summary>
    /// Writes the colour as #RRGGBB plus a separate opacity attribute. For example, alpha 128 with
    /// Opacity 0.5 gives 128/255*0.5 ≈ 0.251.
    /// </summary>
    private void Paint(Brush brush, string property = "fill")
    {
        if (brush is not SolidColorBrush solid)
            throw new NotSupportedException("Vision shared brush: " + brush.GetType().Name);
        _xml.WriteAttributeString(property, $"#{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}");
        if (solid.Color.A != 255 || solid.Opacity != 1)
            _xml.WriteAttributeString(property + "-opacity", N(solid.Color.A / 255.0 * solid.Opacity));
    }

    private void Glyphs(GlyphRunDrawing text)
    {
        if (text.ForegroundBrush is null) return;
        var run = text.GlyphRun;
        // Sideways and right-to-left runs (odd bidi level) become one path, because the
        // positioning loop below only advances left to right.
        if (run.IsSideways || (run.BidiLevel & 1) != 0)
        {
            Path(_xml, run.BuildGeometry());
            Paint(text.ForegroundBrush);
            _xml.WriteEndElement();
            return;
        }
        // The fill sits on the g element and is inherited by the use elements inside it.
        _xml.WriteStartElement("g");
        Paint(text.ForegroundBrush);
        var asset = _glyphRuns.GetValue(run, BuildGlyphAsset);
        foreach (var (shapeId, data) in asset.Shapes)
        {
            // Each shape is defined only once per Write, even when several runs share it.
            if (!_usedGlyphs.Add(shapeId)) continue;
            using var defs = Writer(_defs);
            defs.WriteStartElement("path");
            defs.WriteAttributeString("id", shapeId);
            defs.WriteAttributeString("d", data);
            defs.WriteEndElement();
        }
        _xml.WriteRaw(asset.Markup);
        _xml.WriteEndElement();
    }

    /// <summary>
    /// Each glyph's x is the baseline X plus the running advance plus its offset X. With origin X 5
    /// and a first advance of 7, the second glyph sits at 12. Y subtracts the offset, so a positive
    /// offset moves the glyph up.
    /// </summary>
    private GlyphAsset BuildGlyphAsset(GlyphRun run)
    {
        var builder = new StringBuilder();
        var shapes = new Dictionary<string, string>();
        using (var xml = Writer(builder))
        {
            var font = run.GlyphTypeface.FontUri.ToString();
            double advance = 0;
            for (var index = 0; index < run.GlyphIndices.Count; index++)
            {
                var glyph = run.GlyphIndices[index];
                var key = (font, glyph, run.FontRenderingEmSize);
                if (!_glyphs.TryGetValue(key, out var shape))
                {
                    var outline = PathGeometry.CreateFromGeometry(run.GlyphTypeface.GetGlyphOutline(glyph, run.FontRenderingEmSize, run.FontRenderingEmSize));
                    // The id comes from the count before the add, which gives g0, g1 and so on;
                    // they stay distinct because entries are only ever removed all together.
                    shape = ("g" + _glyphs.Count, outline.Figures.ToString(Invariant));
                    _glyphs.Add(key, shape);
                }
                var id = _prefix + shape.Id;
                // A glyph that repeats within the run is listed once.
                shapes.TryAdd(id, shape.Data);
                xml.WriteStartElement("use");
                xml.WriteAttributeString("href", "#" + id);
                // GlyphOffsets may be null or shorter than the run, and then the offset is zero.
                var offset = run.GlyphOffsets?.Count > index ? run.GlyphOffsets[index] : default;
                xml.WriteAttributeString("x", N(run.BaselineOrigin.X + advance + offset.X));
                xml.WriteAttributeString("y", N(run.BaselineOrigin.Y - offset.Y));
                xml.WriteEndElement();
                advance += run.AdvanceWidths[index];
            }
            xml.Flush();
        }
        return new(builder.ToString(), shapes.Select(item => (item.Key, item.Value)).ToArray());
    }
}
