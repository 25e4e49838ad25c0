/*
 * Turns free-form country text and car-model text into display items built from WPF drawing
 * objects: small vector flag images, short text badges, packaged logo image paths and accent
 * colours. Country text is reduced to a two-letter code through two lookup tables and a token
 * scan. That code selects a hand-drawn 30-by-20 flag made of rectangles, ellipses, polygons and
 * stars, which is frozen and cached per code under a lock. Car-model text is matched by
 * case-insensitive substring against ordered brand tables, where the first hit wins.
 * CarLogoFallback combines the two logo methods so that text is returned only when no image path
 * is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BridaLor.Vision;

internal static class VisionDriverFormatting
{
    /// <summary>
    /// Maps full names, local names and regional labels to two-letter codes, compared
    /// case-insensitively. Lookups use either the whole trimmed input or one split token, so a
    /// multi-word key such as "United Kingdom" matches only when it is the entire input.
    /// </summary>
    private static readonly Dictionary<string, string> Countries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Germany"] = "DE",
        ["Deutschland"] = "DE",
        ["United Kingdom"] = "GB",
        ["Great Britain"] = "GB",
        ["England"] = "GB",
        ["France"] = "FR",
        ["Spain"] = "ES",
        ["Italy"] = "IT",
        ["Netherlands"] = "NL",
        ["Belgium"] = "BE",
        ["Austria"] = "AT",
        ["Switzerland"] = "CH",
        ["Poland"] = "PL",
        ["Portugal"] = "PT",
        ["Denmark"] = "DK",
        ["Sweden"] = "SE",
        ["Norway"] = "NO",
        ["Finland"] = "FI",
        ["Ireland"] = "IE",
        ["Czech Republic"] = "CZ",
        ["Czechia"] = "CZ",
        ["United States"] = "US",
        ["USA"] = "US",
        ["Canada"] = "CA",
        ["Brazil"] = "BR",
        ["Argentina"] = "AR",
        ["Mexico"] = "MX",
        ["Australia"] = "AU",
        ["New Zealand"] = "NZ",
        ["Japan"] = "JP",
        ["China"] = "CN",
        ["South Korea"] = "KR",
        ["India"] = "IN",
        ["Ukraine"] = "UA",
        ["Hungary"] = "HU",
        ["Romania"] = "RO",
        ["Bulgaria"] = "BG",
        ["Russia"] = "RU",
        ["South Africa"] = "ZA",
        ["Turkey"] = "TR",
        ["Türkiye"] = "TR",
        ["Greece"] = "GR",
        ["Croatia"] = "HR",
        ["Slovenia"] = "SI",
        ["Slovakia"] = "SK",
        ["Serbia"] = "RS",
        ["Estonia"] = "EE",
        ["Latvia"] = "LV",
        ["Lithuania"] = "LT",
        ["Iceland"] = "IS",
        ["Israel"] = "IL",
        ["Singapore"] = "SG",
        ["Malaysia"] = "MY",
        ["Thailand"] = "TH",
        ["Philippines"] = "PH",
        ["Colombia"] = "CO",
        ["Chile"] = "CL",
        ["Peru"] = "PE",
        ["Uruguay"] = "UY",
        ["Venezuela"] = "VE",
        ["DE-AT-CH"] = "DE",
        ["Benelux"] = "NL",
        ["Scandinavia"] = "SE"
    };

    /// <summary>
    /// Maps three-letter codes to two-letter codes. Several keys share one target: DEU and GER both
    /// give DE, and ENG, SCO, WAL and NIR all give GB.
    /// </summary>
    private static readonly Dictionary<string, string> Alpha3Countries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DEU"] = "DE",
        ["GER"] = "DE",
        ["GBR"] = "GB",
        ["ENG"] = "GB",
        ["SCO"] = "GB",
        ["WAL"] = "GB",
        ["NIR"] = "GB",
        ["FRA"] = "FR",
        ["ESP"] = "ES",
        ["ITA"] = "IT",
        ["NLD"] = "NL",
        ["BEL"] = "BE",
        ["AUT"] = "AT",
        ["CHE"] = "CH",
        ["POL"] = "PL",
        ["PRT"] = "PT",
        ["DNK"] = "DK",
        ["SWE"] = "SE",
        ["NOR"] = "NO",
        ["FIN"] = "FI",
        ["IRL"] = "IE",
        ["CZE"] = "CZ",
        ["USA"] = "US",
        ["CAN"] = "CA",
        ["BRA"] = "BR",
        ["ARG"] = "AR",
        ["MEX"] = "MX",
        ["AUS"] = "AU",
        ["NZL"] = "NZ",
        ["JPN"] = "JP",
        ["CHN"] = "CN",
        ["KOR"] = "KR",
        ["IND"] = "IN",
        ["UKR"] = "UA",
        ["HUN"] = "HU",
        ["ROU"] = "RO",
        ["BGR"] = "BG",
        ["RUS"] = "RU",
        ["ZAF"] = "ZA",
        ["TUR"] = "TR",
        ["GRC"] = "GR",
        ["HRV"] = "HR",
        ["SVN"] = "SI",
        ["SVK"] = "SK",
        ["SRB"] = "RS",
        ["EST"] = "EE",
        ["LVA"] = "LV",
        ["LTU"] = "LT",
        ["ISL"] = "IS",
        ["ISR"] = "IL",
        ["SGP"] = "SG",
        ["MYS"] = "MY",
        ["THA"] = "TH",
        ["PHL"] = "PH",
        ["COL"] = "CO",
        ["CHL"] = "CL",
        ["PER"] = "PE",
        ["URY"] = "UY",
        ["VEN"] = "VE"
    };

    /// <summary>
    /// Holds built flag images keyed by two-letter code and is shared by every caller.
    /// CountryFlagAsset guards all reads and writes by locking on this dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> CountryFlagCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a frozen flag image for the country text, or null when the text resolves to no code
    /// or the code has no drawing. Repeated calls for the same code return the same cached
    /// instance.
    /// </summary>
    public static ImageSource? CountryFlagAsset(string? country)
    {
        var code = ResolveCountryCode(country);
        // ResolveCountryCode returns either an empty string or a two-letter value, so this check
        // rejects only unresolved input.
        if (code.Length != 2)
            return null;

        // The lookup, build and insert happen under one lock, so two concurrent first calls for
        // the same code cannot write the dictionary at the same time.
        lock (CountryFlagCache)
        {
            if (CountryFlagCache.TryGetValue(code, out var cached))
                return cached;

            var drawing = BuildCountryFlag(code);
            // A null result is not cached, so each later call for an unsupported code builds and
            // discards the drawing group again.
            if (drawing is null)
                return null;

            // Freezing makes the image read-only, so the single cached instance can be handed out
            // to every caller, including callers on other threads.
            drawing.Freeze();
            CountryFlagCache[code] = drawing;
            return drawing;
        }
    }

    /// <summary>
    /// Tries the whole trimmed value against the name table, then as a bare two-letter code, then
    /// against the three-letter table, and finally scans split tokens. For example, "Germany" gives
    /// DE from the name table, "de" gives DE as a bare code, and "GER" gives DE from the
    /// three-letter table.
    /// </summary>
    private static string ResolveCountryCode(string? country)
    {
        if (string.IsNullOrWhiteSpace(country))
            return string.Empty;

        var value = country.Trim();
        if (Countries.TryGetValue(value, out var code))
            return code;

        var upper = value.ToUpperInvariant();
        // Any two letters are accepted even if no table lists them, so "jp" gives "JP".
        // char.IsLetter also passes non-ASCII letters.
        if (upper.Length == 2 && upper.All(char.IsLetter))
            return upper;
        if (Alpha3Countries.TryGetValue(upper, out code))
            return code;

        // Splits on spaces, dashes, underscores, slashes, pipes, brackets and commas, and returns
        // the first token that resolves. For "Team Germany (GER)", "Team" fails every check and
        // "Germany" returns DE. "Team United Kingdom" returns empty, because no single token
        // matches.
        foreach (var token in value.Split([' ', '-', '_', '/', '|', '(', ')', '[', ']', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var tokenUpper = token.ToUpperInvariant();
            // Within a token the order is name table, then three-letter table, then bare
            // two-letter code. This differs from the whole-value order above, where the bare code
            // is tested before the three-letter table.
            if (Countries.TryGetValue(token, out code))
                return code;
            if (Alpha3Countries.TryGetValue(tokenUpper, out code))
                return code;
            if (tokenUpper.Length == 2 && tokenUpper.All(char.IsLetter))
                return tokenUpper;
        }

        return string.Empty;
    }

    /// <summary>
    /// Draws onto a 30-by-20 unit canvas in painter's order: later shapes cover earlier ones.
    /// Returns null for any code without a case, before the border is added.
    /// </summary>
    private static DrawingImage? BuildCountryFlag(string code)
    {
        var group = new DrawingGroup();
        // This white base shows wherever a case draws nothing. For example, PL paints only the
        // lower red half and JP only a disc.
        AddRect(group, "#FFFFFFFF", 0, 0, 30, 20);
        switch (code)
        {
            case "DE":
                Horizontal(group, "#FF151515", "#FFDD0000", "#FFFFCE00");
                break;
            case "FR":
                Vertical(group, "#FF0055A4", "#FFFFFFFF", "#FFEF4135");
                break;
            case "IT":
                Vertical(group, "#FF009246", "#FFFFFFFF", "#FFCE2B37");
                break;
            case "NL":
                Horizontal(group, "#FFAE1C28", "#FFFFFFFF", "#FF21468B");
                break;
            case "BE":
                Vertical(group, "#FF111111", "#FFFFD90C", "#FFEF3340");
                break;
            case "AT":
                Horizontal(group, "#FFED2939", "#FFFFFFFF", "#FFED2939");
                break;
            case "PL":
                AddRect(group, "#FFDC143C", 0, 10, 30, 10);
                break;
            case "ES":
                HorizontalWeighted(group, "#FFAA151B", "#FFF1BF00", "#FFAA151B", 5);
                break;
            case "IE":
                Vertical(group, "#FF169B62", "#FFFFFFFF", "#FFFF883E");
                break;
            case "PT":
                AddRect(group, "#FF046A38", 0, 0, 12, 20);
                AddRect(group, "#FFDA291C", 12, 0, 18, 20);
                AddEllipse(group, "#FFFFD100", 9, 7, 6, 6);
                break;
            case "CZ":
                Horizontal(group, "#FFFFFFFF", "#FFD7141A");
                // The triangle runs from the two left corners to the centre point (12, 10) and is
                // painted over both stripes.
                AddPolygon(group, "#FF11457E", new Point(0, 0), new Point(12, 10), new Point(0, 20));
                break;
            case "CH":
                AddRect(group, "#FFD52B1E", 0, 0, 30, 20);
                // The two white bars overlap in the centre: the vertical bar spans x 12 to 18 and
                // y 4 to 16, and the horizontal bar spans x 9 to 21 and y 7 to 13.
                AddRect(group, "#FFFFFFFF", 12, 4, 6, 12);
                AddRect(group, "#FFFFFFFF", 9, 7, 12, 6);
                break;
            case "DK":
                Nordic(group, "#FFC8102E", "#FFFFFFFF", 10);
                break;
            case "SE":
                Nordic(group, "#FF006AA7", "#FFFECC02", 10);
                break;
            case "NO":
                Nordic(group, "#FFBA0C2F", "#FFFFFFFF", 10, "#FF00205B");
                break;
            case "FI":
                Nordic(group, "#FFFFFFFF", "#FF003580", 10);
                break;
            case "UA":
                Horizontal(group, "#FF0057B7", "#FFFFD700");
                break;
            case "HU":
                Horizontal(group, "#FFCE2939", "#FFFFFFFF", "#FF477050");
                break;
            case "RO":
                Vertical(group, "#FF002B7F", "#FFFCD116", "#FFCE1126");
                break;
            case "BG":
                Horizontal(group, "#FFFFFFFF", "#FF00966E", "#FFD62612");
                break;
            case "RU":
                Horizontal(group, "#FFFFFFFF", "#FF0039A6", "#FFD52B1E");
                break;
            case "JP":
                AddEllipse(group, "#FFBC002D", 10, 5, 10, 10);
                break;
            case "BD":
                AddRect(group, "#FF006A4E", 0, 0, 30, 20);
                AddEllipse(group, "#FFF42A41", 9, 5, 10, 10);
                break;
            case "ID":
                AddRect(group, "#FFFF0000", 0, 0, 30, 10);
                break;
            case "IN":
                Horizontal(group, "#FFFF9933", "#FFFFFFFF", "#FF138808");
                AddEllipse(group, "#FF000080", 13, 8, 4, 4);
                break;
            case "CN":
                AddRect(group, "#FFDE2910", 0, 0, 30, 20);
                AddStar(group, "#FFFFDE00", 6, 5, 3);
                break;
            case "KR":
                AddEllipse(group, "#FFCD2E3A", 11, 6, 8, 8);
                // The smaller blue ellipse covers y 10 to 14, which is the lower part of the red
                // disc spanning y 6 to 14.
                AddEllipse(group, "#FF0047A0", 11, 10, 8, 4);
                break;
            case "BR":
                AddRect(group, "#FF009C3B", 0, 0, 30, 20);
                AddPolygon(group, "#FFFFDF00", new Point(15, 3), new Point(26, 10), new Point(15, 17), new Point(4, 10));
                AddEllipse(group, "#FF002776", 10, 5, 10, 10);
                break;
            case "AR":
                Horizontal(group, "#FF74ACDF", "#FFFFFFFF", "#FF74ACDF");
                AddEllipse(group, "#FFF6B40E", 13, 8, 4, 4);
                break;
            case "MX":
                Vertical(group, "#FF006847", "#FFFFFFFF", "#FFCE1126");
                AddEllipse(group, "#FF8A6A2F", 13, 8, 4, 4);
                break;
            case "CA":
                AddRect(group, "#FFD80621", 0, 0, 7, 20);
                AddRect(group, "#FFD80621", 23, 0, 7, 20);
                AddPolygon(group, "#FFD80621", new Point(15, 5), new Point(18, 10), new Point(15, 15), new Point(12, 10));
                break;
            case "US":
                Usa(group);
                break;
            case "GB":
                UnitedKingdom(group);
                break;
            case "AU":
                Commonwealth(group, false);
                break;
            case "NZ":
                Commonwealth(group, true);
                break;
            case "ZA":
                Horizontal(group, "#FF007749", "#FFFFFFFF", "#FFDE3831", "#FF002395");
                break;
            case "TR":
                AddRect(group, "#FFE30A17", 0, 0, 30, 20);
                AddEllipse(group, "#FFFFFFFF", 7, 5, 10, 10);
                // The red disc is shifted right of the white one and paints over most of it,
                // leaving only a crescent of white.
                AddEllipse(group, "#FFE30A17", 9, 6, 8, 8);
                AddStar(group, "#FFFFFFFF", 18, 10, 2);
                break;
            case "GR":
                Greek(group);
                break;
            case "HR":
                Horizontal(group, "#FFFF0000", "#FFFFFFFF", "#FF171796");
                break;
            case "SI":
                Horizontal(group, "#FFFFFFFF", "#FF005DA4", "#FFED1C24");
                break;
            case "SK":
                Horizontal(group, "#FFFFFFFF", "#FF0B4EA2", "#FFEE1C25");
                break;
            case "RS":
                Horizontal(group, "#FFC6363C", "#FF0C4076", "#FFFFFFFF");
                break;
            case "EE":
                Horizontal(group, "#FF4891D9", "#FF111111", "#FFFFFFFF");
                break;
            case "LV":
                HorizontalWeighted(group, "#FF9E3039", "#FFFFFFFF", "#FF9E3039", 8);
                break;
            case "LT":
                Horizontal(group, "#FFFDB913", "#FF006A44", "#FFC8313E");
                break;
            case "IS":
                Nordic(group, "#FF02529C", "#FFFFFFFF", 10, "#FFDC1E35");
                break;
            case "IL":
                AddRect(group, "#FF0038B8", 0, 2, 30, 2);
                AddRect(group, "#FF0038B8", 0, 16, 30, 2);
                AddStar(group, "#FF0038B8", 15, 10, 4);
                break;
            case "SG":
                AddRect(group, "#FFEF3340", 0, 0, 30, 10);
                AddEllipse(group, "#FFFFFFFF", 3, 2, 7, 7);
                AddEllipse(group, "#FFEF3340", 5, 2, 6, 7);
                break;
            case "MY":
                Usa(group);
                break;
            case "TH":
                Horizontal(group, "#FFA51931", "#FFF4F5F8", "#FF2D2A4A", "#FFF4F5F8", "#FFA51931");
                break;
            case "PH":
                Horizontal(group, "#FF0038A8", "#FFCE1126");
                AddPolygon(group, "#FFFFFFFF", new Point(0, 0), new Point(12, 10), new Point(0, 20));
                break;
            case "CO":
                Horizontal(group, "#FFFCD116", "#FFFCD116", "#FF003893", "#FFCE1126");
                break;
            case "CL":
                AddRect(group, "#FFD52B1E", 0, 10, 30, 10);
                AddRect(group, "#FF0039A6", 0, 0, 10, 10);
                AddStar(group, "#FFFFFFFF", 5, 5, 2);
                break;
            case "PE":
                Vertical(group, "#FFD91023", "#FFFFFFFF", "#FFD91023");
                break;
            case "UY":
                Horizontal(group, "#FFFFFFFF", "#FF0038A8", "#FFFFFFFF", "#FF0038A8", "#FFFFFFFF", "#FF0038A8", "#FFFFFFFF");
                break;
            case "VE":
                Horizontal(group, "#FFF4C300", "#FF003DA5", "#FFEF3340");
                break;
            default:
                return null;
        }

        // Adds a translucent white outline with rounded corners of radius 1.5. The rectangle is
        // inset by 0.3, half the 0.6 pen width, so the stroke lies within the 30-by-20 area.
        var border = new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), 0.6), new RectangleGeometry(new Rect(0.3, 0.3, 29.4, 19.4), 1.5, 1.5));
        group.Children.Add(border);
        return new DrawingImage(group);
    }

    /// <summary>
    /// Splits the height evenly: three colours give stripes about 6.67 units tall starting at 0,
    /// 6.67 and 13.33. Each stripe extends 0.1 further down, and the next stripe is painted over
    /// that overlap.
    /// </summary>
    private static void Horizontal(DrawingGroup g, params string[] colors)
    {
        var h = 20.0 / colors.Length;
        for (var i = 0; i < colors.Length; i++)
            AddRect(g, colors[i], 0, i * h, 30, h + 0.1);
    }

    /// <summary>
    /// Splits the width evenly: three colours give bands 10 units wide at x 0, 10 and 20. Each band
    /// is drawn 10.1 wide, and the next band covers the extra 0.1.
    /// </summary>
    private static void Vertical(DrawingGroup g, params string[] colors)
    {
        var w = 30.0 / colors.Length;
        for (var i = 0; i < colors.Length; i++)
            AddRect(g, colors[i], i * w, 0, w + 0.1, 20);
    }

    /// <summary>
    /// Draws a top and bottom band of height edge and a middle band filling the rest. An edge of 5
    /// gives bands from 0 to 5, 5 to 15 and 15 to 20. An edge of 8 gives 0 to 8, 8 to 12 and 12 to
    /// 20.
    /// </summary>
    private static void HorizontalWeighted(DrawingGroup g, string a, string b, string c, double edge)
    {
        AddRect(g, a, 0, 0, 30, edge);
        AddRect(g, b, 0, edge, 30, 20 - edge * 2);
        AddRect(g, c, 0, 20 - edge, 30, edge);
    }

    /// <summary>
    /// Draws a field, then a cross 4 units thick whose vertical bar is centred on x and whose
    /// horizontal bar spans y 8 to 12. With x of 10, the vertical bar spans 8 to 12. An optional
    /// inner cross, 2 units thick, is centred on the same lines.
    /// </summary>
    private static void Nordic(DrawingGroup g, string background, string cross, double x, string? inner = null)
    {
        AddRect(g, background, 0, 0, 30, 20);
        AddRect(g, cross, x - 2, 0, 4, 20);
        AddRect(g, cross, 0, 8, 30, 4);
        if (inner is not null)
        {
            AddRect(g, inner, x - 1, 0, 2, 20);
            AddRect(g, inner, 0, 9, 30, 2);
        }
    }

    /// <summary>
    /// Draws 13 alternating stripes about 1.54 units tall, starting with the red colour at index 0.
    /// A 12-by-10.8 canton is then painted over the top left, followed by a 4-by-5 grid of 0.8-unit
    /// dots at x 1, 3.1, 5.2, 7.3 and 9.4 and y 1, 3.3, 5.6 and 7.9.
    /// </summary>
    private static void Usa(DrawingGroup g)
    {
        for (var i = 0; i < 13; i++)
            AddRect(g, i % 2 == 0 ? "#FFB22234" : "#FFFFFFFF", 0, i * 20.0 / 13, 30, 20.0 / 13 + 0.1);
        AddRect(g, "#FF3C3B6E", 0, 0, 12, 10.8);
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 5; c++)
                AddEllipse(g, "#FFFFFFFF", 1 + c * 2.1, 1 + r * 2.3, 0.8, 0.8);
    }

    /// <summary>
    /// Draws the blue field, then two white six-sided bands running corner to corner, 3 units wide
    /// where they meet the edges. A white cross 6 units wide is drawn next, and a red cross 3 units
    /// wide, spanning x 13.5 to 16.5 and y 8.5 to 11.5, goes on top. The red must come after the
    /// white to stay visible.
    /// </summary>
    private static void UnitedKingdom(DrawingGroup g)
    {
        AddRect(g, "#FF012169", 0, 0, 30, 20);
        AddPolygon(g, "#FFFFFFFF", new Point(0, 0), new Point(3, 0), new Point(30, 17), new Point(30, 20), new Point(27, 20), new Point(0, 3));
        AddPolygon(g, "#FFFFFFFF", new Point(30, 0), new Point(27, 0), new Point(0, 17), new Point(0, 20), new Point(3, 20), new Point(30, 3));
        AddRect(g, "#FFFFFFFF", 12, 0, 6, 20);
        AddRect(g, "#FFFFFFFF", 0, 7, 30, 6);
        AddRect(g, "#FFC8102E", 13.5, 0, 3, 20);
        AddRect(g, "#FFC8102E", 0, 8.5, 30, 3);
    }

    /// <summary>
    /// Draws a blue field, then a 14-by-10 canton holding a white cross with a narrower red cross
    /// on top. Three stars follow on the right, and the flag argument chooses only their colour.
    /// </summary>
    private static void Commonwealth(DrawingGroup g, bool newZealand)
    {
        AddRect(g, "#FF012169", 0, 0, 30, 20);
        AddRect(g, "#FF012169", 0, 0, 14, 10);
        AddRect(g, "#FFFFFFFF", 5.5, 0, 3, 10);
        AddRect(g, "#FFFFFFFF", 0, 3.5, 14, 3);
        AddRect(g, "#FFC8102E", 6.2, 0, 1.6, 10);
        AddRect(g, "#FFC8102E", 0, 4.2, 14, 1.6);
        AddStar(g, newZealand ? "#FFCC142B" : "#FFFFFFFF", 22, 6, 1.5);
        AddStar(g, newZealand ? "#FFCC142B" : "#FFFFFFFF", 25, 11, 1.3);
        AddStar(g, newZealand ? "#FFCC142B" : "#FFFFFFFF", 20, 15, 1.2);
    }

    /// <summary>
    /// Draws nine alternating stripes about 2.22 units tall, starting with the blue colour. An
    /// 11-by-11 blue canton is painted over the top left, with a white cross at 4.5 to 6.5 on both
    /// axes.
    /// </summary>
    private static void Greek(DrawingGroup g)
    {
        for (var i = 0; i < 9; i++)
            AddRect(g, i % 2 == 0 ? "#FF0D5EAF" : "#FFFFFFFF", 0, i * 20.0 / 9, 30, 20.0 / 9 + 0.1);
        AddRect(g, "#FF0D5EAF", 0, 0, 11, 11);
        AddRect(g, "#FFFFFFFF", 4.5, 0, 2, 11);
        AddRect(g, "#FFFFFFFF", 0, 4.5, 11, 2);
    }

    private static void AddRect(DrawingGroup g, string color, double x, double y, double w, double h) =>
        g.Children.Add(new GeometryDrawing(Brush(color), null, new RectangleGeometry(new Rect(x, y, w, h))));

    private static void AddEllipse(DrawingGroup g, string color, double x, double y, double w, double h) =>
        g.Children.Add(new GeometryDrawing(Brush(color), null, new EllipseGeometry(new Rect(x, y, w, h))));

    /// <summary>
    /// Builds one filled, closed figure starting at the first point and drawing straight segments
    /// through the rest. At least one point is required, because the first element is read
    /// directly. The geometry is frozen before it is added.
    /// </summary>
    private static void AddPolygon(DrawingGroup g, string color, params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], true, true);
            context.PolyLineTo(points[1..], true, false);
        }
        geometry.Freeze();
        g.Children.Add(new GeometryDrawing(Brush(color), null, geometry));
    }

    /// <summary>
    /// Builds ten vertices alternating between the full radius and 0.42 of it, starting straight up
    /// at minus pi/2 and stepping 36 degrees. With centre (15, 10) and radius 4, the first point is
    /// (15, 6) and the second is about (15.99, 8.64).
    /// </summary>
    private static void AddStar(DrawingGroup g, string color, double cx, double cy, double radius)
    {
        var points = new Point[10];
        for (var i = 0; i < 10; i++)
        {
            var r = i % 2 == 0 ? radius : radius * 0.42;
            var angle = -Math.PI / 2 + i * Math.PI / 5;
            points[i] = new Point(cx + Math.Cos(angle) * r, cy + Math.Sin(angle) * r);
        }
        AddPolygon(g, color, points);
    }

    /// <summary>
    /// Parses an "#AARRGGBB" string with ColorConverter and freezes the brush. A string that does
    /// not parse throws.
    /// </summary>
    private static SolidColorBrush Brush(string value)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns a short text badge for a car model, or an empty string for null or blank input.
    /// Table order matters, because the first case-insensitive substring hit wins: "Mercedes-AMG
    /// GT3" gives "★" from its Mercedes entry.
    /// </summary>
    public static string CarLogo(string? carModel)
    {
        var value = carModel?.Trim() ?? string.Empty;
        if (value.Length == 0)
            return string.Empty;

        foreach (var (needle, logo) in new[]
        {
            ("Mercedes", "★"),
            ("AMG", "★"),
            ("BMW", "BMW"),
            ("Audi", "○○○○"),
            ("Porsche", "POR"),
            ("Ferrari", "FER"),
            ("Lamborghini", "LAM"),
            ("McLaren", "MCL"),
            ("Ford", "FORD"),
            ("Chevrolet", "CHEV"),
            ("Corvette", "VET"),
            ("Aston", "AM"),
            ("Toyota", "TOY"),
            ("Honda", "HON"),
            ("Hyundai", "HYU"),
            ("Kia", "KIA"),
            ("Mazda", "MAZ"),
            ("Nissan", "NIS"),
            ("Dallara", "DAL"),
            ("Cadillac", "CAD"),
            ("Acura", "ACU"),
            ("Renault", "REN"),
            ("Volkswagen", "VW"),
            ("Subaru", "SUB")
        })
        {
            if (value.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return logo;
        }

        // If no brand matches, takes the first token split on space, dash or underscore and keeps
        // up to four characters in upper case: "Lexus RC F" gives "LEXU". Input made only of
        // separators, such as "--", has no tokens, so the whole value "--" is used.
        var first = value.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
        var token = first.Length > 0 ? first[0] : value;
        return token[..Math.Min(token.Length, 4)].ToUpperInvariant();
    }

    /// <summary>
    /// Returns a pack URI for a logo image in the BridaLor assembly's Assets/CarLogos folder, or an
    /// empty string if no brand matches. The input is not trimmed, and this table has no Dallara
    /// entry.
    /// </summary>
    public static string CarLogoAsset(string? carModel)
    {
        var value = carModel ?? string.Empty;
        foreach (var (needle, file) in new[]
        {
            ("Mercedes", "mercedes"),
            ("AMG", "mercedes"),
            ("BMW", "bmw"),
            ("Audi", "audi"),
            ("Porsche", "porsche"),
            ("Ferrari", "ferrari"),
            ("Lamborghini", "lamborghini"),
            ("McLaren", "mclaren"),
            ("Ford", "ford"),
            ("Chevrolet", "chevrolet"),
            ("Corvette", "chevrolet"),
            ("Aston", "astonmartin"),
            ("Toyota", "toyota"),
            ("Honda", "honda"),
            ("Hyundai", "hyundai"),
            ("Kia", "kia"),
            ("Mazda", "mazda"),
            ("Nissan", "nissan"),
            ("Cadillac", "cadillac"),
            ("Acura", "acura"),
            ("Renault", "renault"),
            ("Volkswagen", "volkswagen"),
            ("Subaru", "subaru")
        })
        {
            if (value.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return $"/BridaLor;component/Assets/CarLogos/{file}.png";
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the text badge only when no image path exists, so at most one of the two is
    /// non-empty. "Dallara P217" has no image path and gives "DAL". "BMW M4" has one and gives
    /// empty.
    /// </summary>
    public static string CarLogoFallback(string? carModel)
    {
        return string.IsNullOrEmpty(CarLogoAsset(carModel)) ? CarLogo(carModel) : string.Empty;
    }

    /// <summary>
    /// Returns an accent colour chosen by the first matching brand test in this order. BMW is
    /// tested before Mercedes, so a name containing both gets the BMW colour. Any unmatched model,
    /// including Audi, gets the default colour.
    /// </summary>
    public static string CarLogoColor(string? carModel)
    {
        var value = carModel ?? string.Empty;
        return value switch
        {
            _ when value.Contains("BMW", StringComparison.OrdinalIgnoreCase) => "#FF1769AA",
            _ when value.Contains("Mercedes", StringComparison.OrdinalIgnoreCase) || value.Contains("AMG", StringComparison.OrdinalIgnoreCase) => "#FF00A19C",
            _ when value.Contains("Ferrari", StringComparison.OrdinalIgnoreCase) => "#FFD71920",
            _ when value.Contains("McLaren", StringComparison.OrdinalIgnoreCase) => "#FFFF8700",
            _ when value.Contains("Ford", StringComparison.OrdinalIgnoreCase) => "#FF1B4F9C",
            _ when value.Contains("Chevrolet", StringComparison.OrdinalIgnoreCase) || value.Contains("Corvette", StringComparison.OrdinalIgnoreCase) => "#FFD5A719",
            _ when value.Contains("Lamborghini", StringComparison.OrdinalIgnoreCase) => "#FFB89B37",
            _ when value.Contains("Porsche", StringComparison.OrdinalIgnoreCase) => "#FF9E1B32",
            _ when value.Contains("Toyota", StringComparison.OrdinalIgnoreCase) => "#FFEB0A1E",
            _ when value.Contains("Honda", StringComparison.OrdinalIgnoreCase) => "#FFC8102E",
            _ when value.Contains("Hyundai", StringComparison.OrdinalIgnoreCase) => "#FF002C5F",
            _ when value.Contains("Nissan", StringComparison.OrdinalIgnoreCase) => "#FFC3002F",
            _ => "#FF38414D"
        };
    }
}
