/*
 * Writes a PDF 1.4 file by hand: a cover page that lists the selected channels, then one chart
 * page for each channel. The two page builders each produce a content stream of PDF drawing
 * operators in a StringBuilder, using the shared AddText, SetStrokeColor and text-sanitizing
 * helpers. BuildPdfDocument then wraps those streams in catalog, page-tree, font and per-page
 * objects, records each object's byte offset, and appends the cross-reference table and trailer.
 * Text is cut down to printable ASCII before it is written, so the ASCII byte counts used for
 * lengths and offsets match the bytes saved.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;

namespace TelteRex.ViewModels;

internal static class BehaviorCsvTrendPdfExporter
{
    /// <summary>
    /// Sizes are in PDF points at 72 per inch, so 612 x 792 is an 8.5 x 11 inch page.
    /// </summary>
    private const double PageWidth = 612;
    private const double PageHeight = 792;
    private const double Margin = 46;

    public static void Save(
        string outputPath,
        string fileName,
        string sourcePath,
        string roleDisplay,
        string xAxisTitle,
        string fileSummary,
        IReadOnlyList<BehaviorCsvTrendChannelVm> channels)
    {
        // An empty channel list is rejected before any directory or file is touched.
        if (channels.Count == 0)
            throw new InvalidOperationException("No selected trends are available for PDF export.");

        var pages = new List<string>();
        pages.Add(BuildCoverPage(fileName, sourcePath, roleDisplay, xAxisTitle, fileSummary, channels));
        foreach (var channel in channels)
            pages.Add(BuildTrendPage(fileName, roleDisplay, channel));

        var pdf = BuildPdfDocument(pages);
        var directory = Path.GetDirectoryName(outputPath);
        // A bare file name gives an empty directory, so the current directory is used instead.
        Directory.CreateDirectory(string.IsNullOrEmpty(directory) ? Directory.GetCurrentDirectory() : directory);
        // ASCII is the same encoding BuildPdfDocument used to count stream lengths and object
        // offsets.
        File.WriteAllBytes(outputPath, Encoding.ASCII.GetBytes(pdf));
    }

    private static string BuildCoverPage(
        string fileName,
        string sourcePath,
        string roleDisplay,
        string xAxisTitle,
        string fileSummary,
        IReadOnlyList<BehaviorCsvTrendChannelVm> channels)
    {
        var content = new StringBuilder();
        // PDF places y = 0 at the bottom edge, so PageHeight - 50 puts this heading 50 points
        // below the top of the page.
        AddText(content, "CSV Trend Estimate", 22, Margin, PageHeight - 50);
        AddText(content, $"File: {fileName}", 12, Margin, PageHeight - 84);
        AddText(content, $"Role: {roleDisplay}", 11, Margin, PageHeight - 104);
        AddText(content, $"X axis: {xAxisTitle}", 11, Margin, PageHeight - 122);
        AddText(content, $"Summary: {fileSummary}", 11, Margin, PageHeight - 140);
        AddText(content, $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}", 11, Margin, PageHeight - 158);
        AddText(content, "Source path:", 10, Margin, PageHeight - 186);
        AddWrappedText(content, sourcePath, 9, Margin, PageHeight - 202, 90);

        AddText(content, "Selected trends", 14, Margin, PageHeight - 262);
        var y = PageHeight - 286;
        // Each legend row sits 16 points below the previous one, and at most 24 rows are listed.
        foreach (var channel in channels.Take(24))
        {
            SetStrokeColor(content, channel.ColorHex);
            // Draws an 18-point coloured line segment 3 points above the text baseline as the
            // colour swatch ("m" moves, "l" adds a line, "S" strokes).
            content.Append(CultureInfo.InvariantCulture, $"1.6 w {Margin:F1} {y + 3:F1} m {Margin + 18:F1} {y + 3:F1} l S\n");
            AddText(content, $"{channel.DisplayName} - {channel.Summary}", 9, Margin + 28, y);
            y -= 16;
            if (y < 70) break;
        }

        // This line is printed at the y left after the last row, counting the channels past the
        // first 24.
        if (channels.Count > 24)
            AddText(content, $"+ {channels.Count - 24} more selected trends", 9, Margin + 28, y);

        return content.ToString();
    }

    private static string BuildTrendPage(string fileName, string roleDisplay, BehaviorCsvTrendChannelVm channel)
    {
        var content = new StringBuilder();
        AddText(content, fileName, 11, Margin, PageHeight - 44);
        AddText(content, channel.DisplayName, 18, Margin, PageHeight - 68);
        AddText(content, $"{roleDisplay} | {channel.GroupName} | {channel.Summary}", 10, Margin, PageHeight - 88);
        if (channel.IsCategorical && !string.IsNullOrWhiteSpace(channel.CategoryLegend))
            AddWrappedText(content, $"Status legend: {channel.CategoryLegend}", 9, Margin, PageHeight - 106, 92);

        // The chart box spans x 64 to 564 (width 612 - 112 = 500) and y 170 to 600 (height 792 -
        // 362 = 430).
        DrawChart(content, channel, x0: 64, y0: 170, width: PageWidth - 112, height: PageHeight - 362);
        return content.ToString();
    }

    private static void DrawChart(
        StringBuilder content,
        BehaviorCsvTrendChannelVm channel,
        double x0,
        double y0,
        double width,
        double height)
    {
        SetStrokeColor(content, "#D0D0D0");
        content.Append("0.6 w\n");
        // Five lines at quarter steps; the first and last lie on the frame edges.
        for (var i = 0; i <= 4; i++)
        {
            var y = y0 + height * i / 4.0;
            content.Append(CultureInfo.InvariantCulture, $"{x0:F1} {y:F1} m {(x0 + width):F1} {y:F1} l S\n");
        }
        for (var i = 0; i <= 4; i++)
        {
            var x = x0 + width * i / 4.0;
            content.Append(CultureInfo.InvariantCulture, $"{x:F1} {y0:F1} m {x:F1} {(y0 + height):F1} l S\n");
        }

        SetStrokeColor(content, "#404040");
        // "re S" strokes the outer frame rectangle over the grid.
        content.Append(CultureInfo.InvariantCulture, $"1 w {x0:F1} {y0:F1} {width:F1} {height:F1} re S\n");

        var samples = channel.GetDownsampledSamples(1200);
        if (samples.Count > 0)
        {
            // A flat range is replaced by 1 so the division below cannot be by zero; the points
            // then sit on the left or bottom edge.
            var xRange = Math.Abs(channel.XMax - channel.XMin) < 1e-6 ? 1.0 : channel.XMax - channel.XMin;
            var yRange = Math.Abs(channel.YMax - channel.YMin) < 1e-6 ? 1.0 : channel.YMax - channel.YMin;
            SetStrokeColor(content, channel.ColorHex);
            content.Append("1.2 w\n");
            for (var i = 0; i < samples.Count; i++)
            {
                // Linear mapping into the box. For example, with XMin 0 and XMax 10, a sample at x
                // = 5 maps to 64 + 0.5 * 500 = 314.
                var pointX = x0 + ((samples[i].Item1 - channel.XMin) / xRange * width);
                var pointY = y0 + ((samples[i].Item2 - channel.YMin) / yRange * height);
                // The first point starts the path and every later point extends it, so the whole
                // series is one polyline stroked once below. Clamping keeps stray values on the
                // frame.
                content.Append(i == 0 ? string.Create(CultureInfo.InvariantCulture, $"{Math.Clamp(pointX, x0, x0 + width):F1} {Math.Clamp(pointY, y0, y0 + height):F1} m\n")
                    : string.Create(CultureInfo.InvariantCulture, $"{Math.Clamp(pointX, x0, x0 + width):F1} {Math.Clamp(pointY, y0, y0 + height):F1} l\n"));
            }

            content.Append("S\n");
        }

        // Y labels sit 44 points left of the frame and 4 points below the height they mark.
        AddText(content, channel.YMaxLabel, 8, x0 - 44, y0 + height - 4);
        AddText(content, channel.YMidLabel, 8, x0 - 44, y0 + height / 2 - 4);
        AddText(content, channel.YMinLabel, 8, x0 - 44, y0 - 4);
        AddText(content, channel.XMinLabel, 8, x0, y0 - 20);
        AddText(content, channel.XMaxLabel, 8, x0 + width - 52, y0 - 20);
        AddText(content, channel.XAxisTitle, 9, x0 + width / 2 - 30, y0 - 42);
        AddText(content, channel.UnitDisplay.Trim(), 8, x0 + width + 8, y0 + height - 4);
    }

    private static string BuildPdfDocument(IReadOnlyList<string> pages)
    {
        // Objects are numbered 1 catalog, 2 page tree and 3 font, then two per page: page 4 + 2k
        // and its content 5 + 2k. For example, three pages give objects 1 to 9.
        var objectCount = 3 + pages.Count * 2;
        var pageIds = new List<int>();
        var objects = new Dictionary<int, string>
        {
            [1] = "<< /Type /Catalog /Pages 2 0 R >>",
            [3] = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };

        for (var page = 0; page < pages.Count; page++)
        {
            var pageId = 4 + page * 2;
            var contentId = pageId + 1;
            pageIds.Add(pageId);
            objects[pageId] = $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth:0} {PageHeight:0}] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentId} 0 R >>";
            // The Length is the stream's byte count. Every operator ends with a newline, so
            // "endstream" starts on its own line.
            objects[contentId] = $"<< /Length {Encoding.ASCII.GetByteCount(pages[page])} >>\nstream\n{pages[page]}endstream";
        }

        // The page tree is built after the loop because it must list every page id.
        objects[2] = $"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(id => $"{id} 0 R"))}] /Count {pages.Count} >>";

        var builder = new StringBuilder();
        builder.Append("%PDF-1.4\n%\n");
        var offsets = new long[objectCount + 1];
        for (var id = 1; id <= objectCount; id++)
        {
            // The offset is taken before the object header is appended, so it points at the "N 0
            // obj" line that the xref table needs.
            offsets[id] = Encoding.ASCII.GetByteCount(builder.ToString());
            builder.Append(id).Append(" 0 obj\n");
            builder.Append(objects[id]).Append('\n');
            builder.Append("endobj\n");
        }

        var xrefOffset = Encoding.ASCII.GetByteCount(builder.ToString());
        builder.Append("xref\n");
        builder.Append("0 ").Append(objectCount + 1).Append('\n');
        // Object 0 heads the free list with generation 65535. Each entry is a 10-digit offset, a
        // 5-digit generation and a flag, padded to 20 bytes.
        builder.Append("0000000000 65535 f \n");
        for (var id = 1; id <= objectCount; id++)
            builder.Append(offsets[id].ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");

        builder.Append("trailer\n");
        builder.Append("<< /Size ").Append(objectCount + 1).Append(" /Root 1 0 R >>\n");
        builder.Append("startxref\n");
        // startxref gives the byte offset where "xref" begins.
        builder.Append(xrefOffset).Append('\n');
        builder.Append("%%EOF\n");
        return builder.ToString();
    }

    private static void AddWrappedText(StringBuilder content, string text, double size, double x, double y, int maxChars)
    {
        // Only the first five wrapped lines are drawn, each size + 4 points below the last.
        foreach (var line in WrapText(text, maxChars).Take(5))
        {
            AddText(content, line, size, x, y);
            y -= size + 4;
        }
    }

    private static IEnumerable<string> WrapText(string text, int maxChars)
    {
        var remaining = SanitizeText(text);
        while (remaining.Length > maxChars)
        {
            // Breaks at the last space at or before maxChars. If no space is found at a usable
            // position (-1 or 0), the line is cut hard at maxChars.
            var cut = remaining.LastIndexOf(' ', Math.Min(maxChars, remaining.Length - 1));
            if (cut <= 0) cut = maxChars;
            yield return remaining[..cut].Trim();
            remaining = remaining[cut..].Trim();
        }

        if (remaining.Length > 0)
            yield return remaining;
    }

    private static void AddText(StringBuilder content, string text, double size, double x, double y)
    {
        // BT/ET enclose a text object: Tf selects F1 (Helvetica, object 3) at the given size, Td
        // moves to x, y, and Tj shows the string.
        content.Append(CultureInfo.InvariantCulture, $"BT /F1 {size:F1} Tf {x:F1} {y:F1} Td ({EscapePdfText(text)}) Tj ET\n");
    }

    private static void SetStrokeColor(StringBuilder content, string colorHex)
    {
        var color = ParseColor(colorHex);
        // RG sets the stroke colour as RGB values from 0 to 1; for example, #D0D0D0 gives 208 /
        // 255 = 0.816 for each channel.
        content.Append(CultureInfo.InvariantCulture, $"{color.R / 255.0:F3} {color.G / 255.0:F3} {color.B / 255.0:F3} RG\n");
    }

    private static Color ParseColor(string colorHex)
    {
        try
        {
            // Any string the converter cannot parse throws, and the stroke falls back to orange.
            return (Color)ColorConverter.ConvertFromString(colorHex);
        }
        catch
        {
            return Colors.Orange;
        }
    }

    private static string EscapePdfText(string text)
        => SanitizeText(text).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    private static string SanitizeText(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
            builder.Append(ch is >= ' ' and <= '~' ? ch : ch == '\t' ? ' ' : '?');

        return builder.ToString();
    }
}
