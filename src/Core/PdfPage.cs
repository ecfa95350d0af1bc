using System.Globalization;
using System.Text;

namespace Spindle.Core;

/// <summary>
/// One A4 page of PDF, drawn in points from the bottom left (595 x 842), in the two standard
/// Helvetica fonts with WinAnsiEncoding. Only what the drive report draws: text, filled
/// rectangles and thin lines. The content stream is left uncompressed.
/// </summary>
public sealed class PdfPage
{
    /// <summary>The standard widths of Helvetica and Helvetica-Bold for the characters 32 to 126, in thousandths of the size.</summary>
    static readonly int[] Regular =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];

    static readonly int[] Bold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584,
    ];

    /// <summary>Widths of the signs outside ASCII that the report writes; an accented letter takes its base letter's width.</summary>
    static readonly Dictionary<char, int> Signs = new()
    {
        ['·'] = 278, ['°'] = 400, ['–'] = 556, ['—'] = 1000, ['•'] = 350, ['…'] = 1000, ['×'] = 584,
        ['€'] = 556, ['\u00A0'] = 278, ['‘'] = 222, ['’'] = 222, ['“'] = 333, ['”'] = 333,
    };

    static readonly Encoding WinAnsi;

    static PdfPage()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        WinAnsi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
    }

    readonly MemoryStream _content = new();

    void Write(string ascii) => _content.Write(Encoding.ASCII.GetBytes(ascii));

    static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    static double Width(char c, bool bold)
    {
        if (c >= 32 && c <= 126) return (bold ? Bold : Regular)[c - 32];
        if (Signs.TryGetValue(c, out var w)) return w;
        var plain = c.ToString().Normalize(NormalizationForm.FormD)[0];
        return plain >= 32 && plain <= 126 ? (bold ? Bold : Regular)[plain - 32] : 556;
    }

    static double Measure(string s, double size, bool bold) => s.Sum(c => Width(c, bold)) * size / 1000;

    /// <summary>Text whose baseline starts at (x, y), filled with a grey from 0 (black) to 1 (white).</summary>
    public void Text(string s, double x, double y, double size, bool bold, double gray) =>
        Show(s, x, y, size, bold, $"{N(gray)} g");

    public void Text(string s, double x, double y, double size, bool bold, double r, double g, double b) =>
        Show(s, x, y, size, bold, $"{N(r)} {N(g)} {N(b)} rg");

    /// <summary>As the grey Text, with x the right end of the text.</summary>
    public void TextRight(string s, double x, double y, double size, bool bold, double gray) =>
        Text(s, x - Measure(s, size, bold), y, size, bold, gray);

    void Show(string s, double x, double y, double size, bool bold, string fill)
    {
        if (s == "") return;
        Write($"BT {fill} /{(bold ? "F2" : "F1")} {N(size)} Tf {N(x)} {N(y)} Td ");
        _content.Write(Literal(WinAnsi.GetBytes(s)));
        Write(" Tj ET\n");
    }

    public void Rect(double x, double y, double w, double h, double r, double g, double b) =>
        Write($"{N(r)} {N(g)} {N(b)} rg {N(x)} {N(y)} {N(w)} {N(h)} re f\n");

    public void Line(double x1, double y1, double x2, double y2, double gray) =>
        Write($"{N(gray)} G 0.5 w {N(x1)} {N(y1)} m {N(x2)} {N(y2)} l S\n");

    /// <summary>The text broken at spaces into lines no wider than width, in regular Helvetica at that size. A word wider than the line stands alone.</summary>
    public List<string> Wrap(string text, double size, double width)
    {
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var longer = line == "" ? word : line + " " + word;
            if (line != "" && Measure(longer, size, false) > width) { lines.Add(line); line = word; }
            else line = longer;
        }
        if (line != "") lines.Add(line);
        return lines;
    }

    /// <summary>The whole file: catalog, pages, the page, the two fonts, the content, the Info dictionary with the title, and the cross-reference table.</summary>
    public byte[] Save(string title)
    {
        var pdf = new MemoryStream();
        var offsets = new List<long>();
        void Ascii(string s) => pdf.Write(Encoding.ASCII.GetBytes(s));
        void Obj(string body, byte[]? tail = null)
        {
            offsets.Add(pdf.Position);
            Ascii($"{offsets.Count} 0 obj\n{body}");
            if (tail != null) pdf.Write(tail);
            Ascii("\nendobj\n");
        }

        pdf.Write([.. "%PDF-1.4\n%"u8.ToArray(), 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R /F2 5 0 R >> >> /Contents 6 0 R >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        Obj($"<< /Length {_content.Length} >>\nstream\n", [.. _content.ToArray(), .. "\nendstream"u8.ToArray()]);
        Obj("<< /Title ", [.. Literal(WinAnsi.GetBytes(title)), .. " /Producer (Spindle) >>"u8.ToArray()]);

        var xref = pdf.Position;
        Ascii($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) Ascii($"{o:0000000000} 00000 n \n");
        Ascii($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info 7 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }

    /// <summary>A PDF string literal, with \, ( and ) escaped.</summary>
    static byte[] Literal(byte[] s)
    {
        var o = new List<byte> { (byte)'(' };
        foreach (var b in s)
        {
            if (b is (byte)'\\' or (byte)'(' or (byte)')') o.Add((byte)'\\');
            o.Add(b);
        }
        o.Add((byte)')');
        return [.. o];
    }
}
