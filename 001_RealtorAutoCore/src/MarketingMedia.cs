/*
 * Renders listing marketing images with SkiaSharp. ExportDm first measures and wraps every text
 * block, then derives a vertical budget for the header, photos, specs, notes and footer, and
 * refuses any layout where the hero photo would fall below 550 px. It then draws one local
 * DrawFlyer routine twice: once onto a bitmap for the PNG and once onto a scaled PDF page.
 * Generate picks one ad-safe cover photo and keys an output folder by a hash of every input, so
 * ListingCover renders only when its outputs are absent. Each further photo is then downsized and
 * stamped with the logo and a caption bar. ReadPhoto and Wrap are the shared decoder and line
 * breaker.
 */
using SkiaSharp;
using System.Text;

namespace RealtorAuto.Core;

public static class MarketingMedia
{
    /// <summary>
    /// 2480×3508 px is A4 at 300 dpi (210 mm / 25.4 × 300 ≈ 2480). The 112 px margin on each side
    /// leaves 2256 px of content width.
    /// </summary>
    private const int FlyerWidth = 2480, FlyerHeight = 3508;
    private const float FlyerMargin = 112, FlyerContent = FlyerWidth - FlyerMargin * 2;
    private const float A4Width = 595.2756f, A4Height = 841.8898f;

    /// <summary>
    /// Validates the inputs and writes outputStem.pdf and outputStem.png, returning both paths. The
    /// first distinct photo becomes the hero and up to three more form a thumbnail strip.
    /// </summary>
    public static (string PdfPath, string PngPath) ExportDm(
        PropertyDraft property, BrandProfile brand, string outputStem)
    {
        PublicProperty facts = property.Facts;
        facts.RequireSupportedProperty();
        facts.Validate(false);
        brand.Validate();
        if (property.OriginalPhotos.Length == 0) throw new InvalidOperationException("請先加入物件照片。");
        // The logo is decoded once and disposed in the outer finally. The same bitmap is reused by
        // every DrawHero call in both the PNG pass and the PDF pass.
        SKBitmap? logo = brand.LogoPath == null ? null : ReadPhoto(brand.LogoPath);
        try
        {
            // The logo must contain at least one fully transparent pixel, because it is drawn
            // straight over photos with no backing.
            if (logo != null && !logo.Pixels.Any(pixel => pixel.Alpha == 0))
                throw new InvalidDataException("Logo 請使用已去背的透明 PNG，照片上不會加白底。請先更換 Logo 圖片。");
            SKBitmap? portrait = brand.PortraitPath == null ? null : ReadPhoto(brand.PortraitPath);
            try
            {
                // Only a decoded alpha type of Opaque is refused. This tests the format, whereas
                // the logo test above inspects the pixels.
                if (portrait?.AlphaType == SKAlphaType.Opaque)
                    throw new InvalidDataException("形象照請使用已去背的 PNG。");
                // Duplicates are removed ignoring case, and at most four paths are kept: one hero
                // plus up to three thumbnails.
                string[] photos = property.OriginalPhotos.Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToArray();
                using var regularFile = Typeface();
                using SKTypeface bold = SKTypeface.FromFamilyName(regularFile.FamilyName, SKFontStyle.Bold);
                // Sizes are in flyer pixels. At 300 dpi the 42 px body size is about 10 pt.
                using var heading = new SKFont(bold, 92, 1, 0);
                using var subheading = new SKFont(bold, 56, 1, 0);
                using var label = new SKFont(bold, 40, 1, 0);
                using var body = new SKFont(regularFile, 42, 1, 0);
                using var detail = new SKFont(regularFile, 38, 1, 0);
                using var price = new SKFont(bold, 113, 1, 0);
                // The region wraps to 1396 px beside the badge. The title wraps to 1590 px, so it
                // ends at x=1702, left of the price panel that starts at x=1788.
                var region = Wrap(facts.Region, label, 1396);
                var title = Wrap(facts.Title.Trim(), heading, 1590);
                // The figure before the first space is shown large. The remainder is drawn below
                // it in label size (see DrawFlyer's price block).
                string[] amount = facts.DisplayPrice.Split(' ', 2);
                while (price.MeasureText(amount[0]) > 488 && price.Size > 39) price.Size -= 2;
                var priceLines = Wrap(amount[0], price, 488);
                // The region block reserves at least 84 px. Example: one label line is 40 × 1.39 =
                // 55.6 + 20 = 75.6, so 84 wins and titleTop = 112 + 84 + 31 = 227.
                float titleTop = FlyerMargin + Math.Max(84, LineHeight(label) * region.Count + 20) + 31;
                // The header ends below the taller of the title and the price panel, plus 42.
                // Example: one title line gives 227 + 127.88 = 354.88. One price line gives 160 +
                // 157.07 + 106 = 423.07. So headerEnd = 465.07.
                float headerEnd = Math.Max(titleTop + LineHeight(heading) * title.Count, 160 + LineHeight(price) * priceLines.Count + 106) + 42;
                // Specs drop the keys already shown in other blocks (name, price, rent, region,
                // address, features) and any private field. Area values get a unit suffix, and the
                // pairs are chunked into rows of two columns.
                var specs = facts.Facts().Where(pair => pair.Key is not ("物件名稱" or "售價" or "月租" or "區域" or "地址" or "特色") && !SharePackageBuilder.IsPrivateField(pair.Key))
                    .Select(pair => (
                        Title: Wrap(pair.Key, label, 221),
                        Value: Wrap(pair.Key is "建坪" or "地坪" ? pair.Value + " 坪" : pair.Value, body, 773)))
                    .Chunk(2).ToArray();
                // The address value spans the full card: the value column starts 245 px right of
                // the label at x=168, and 413 + 1899 stays inside the 2368 edge.
                var address = Wrap(facts.Address, body, 1899);
                bool hasAddress = !string.IsNullOrWhiteSpace(facts.Address);
                // Only non-blank features and marketing copy become notes, each wrapped to the
                // card's 2144 px inner width.
                var notes = new[] { ("物件特色", facts.Features), ("行銷文案", facts.MarketingCopy) }
                    .Where(note => !string.IsNullOrWhiteSpace(note.Item2))
                    .Select(note => (note.Item1, Wrap(note.Item2, body, 2144))).ToArray();
                bool hasSpecs = hasAddress || specs.Length > 0;
                // A row is as tall as the taller of its label stack and value stack, plus 28.
                // Example: one label line (55.6) against two body lines (116.76) gives 144.76.
                float detailRow(IReadOnlyList<string> titles, IReadOnlyList<string> values)
                    => Math.Max(titles.Count * LineHeight(label), values.Count * LineHeight(body)) + 28;
                // The 118 equals the 100 px heading advance plus the 18 px tail padding that
                // DrawFlyer adds. A two-cell row takes the height of its taller cell.
                float specHeight = hasSpecs ? 118 + (hasAddress ? detailRow(["地址"], address) : 0)
                    + specs.Sum(row => row.Max(cell => detailRow(cell.Title, cell.Value))) : 0;
                // This must match the 80 px plus body-line advance that DrawFlyer uses per note,
                // or the drawing overruns the budget.
                float noteHeight = notes.Sum(note => 80 + note.Item2.Count * LineHeight(body));
                // Any PortraitSize other than Small or Large gets the 390 px medium width.
                int portraitWidth = portrait == null ? 0 : brand.PortraitSize switch { "Small" => 300, "Large" => 470, _ => 390 };
                // The contact text shifts right past the portrait and a 22 px gap only when the
                // portrait is on the left. The width shrinks by the same amount on either side.
                float contactX = 168 + (brand.PortraitOnLeft && portrait != null ? portraitWidth + 22 : 0);
                float contactWidth = 2144 - (portrait == null ? 0 : portraitWidth + 22);
                var agent = Wrap(brand.AgentName, label, contactWidth);
                var phone = Wrap(brand.Contact, subheading, contactWidth);
                // The three disclosure parts are joined with \n, which Wrap treats as hard line
                // breaks.
                var disclosure = Wrap(brand.Brokerage + "\n證號　" + brand.LicenseNumber + "\n" + brand.ServiceFeeNotice,
                    detail, contactWidth);
                // The 142 px covers the top inset, the gaps around the rule and the bottom
                // padding, on top of the wrapped text lines.
                float footerHeight = 142 + agent.Count * LineHeight(label) + phone.Count * LineHeight(subheading)
                    + disclosure.Count * LineHeight(detail);
                float footerTop = FlyerHeight - FlyerMargin - footerHeight;
                // Whatever remains between the header and the footer, after fixed gaps, specs and
                // notes, goes entirely to the photos.
                float available = footerTop - headerEnd - 66 - specHeight - noteHeight;
                // The strip needs two or more photos and at least 1046 px, which leaves the hero
                // at least 740 px after the 306 px strip.
                bool showStrip = photos.Length > 1 && available >= 1046;
                float heroHeight = available - (showStrip ? 306 : 0);
                // Rather than shrinking text below its set sizes, the export is refused when the
                // hero would be under 550 px.
                if (heroHeight < 550) throw new InvalidDataException("文字放不進單頁 A4。請精簡物件特色或文案後再匯出，以保留清楚的字級及完整資料。");

                using var bitmap = new SKBitmap(FlyerWidth, FlyerHeight, SKColorType.Bgra8888, SKAlphaType.Opaque);
                using (var canvas = new SKCanvas(bitmap)) DrawFlyer(canvas);
                using var image = SKImage.FromBitmap(bitmap);
                using var png = image.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidDataException("無法輸出 PNG。");
                using var pdfBytes = new MemoryStream();
                // The PDF page is drawn with the same routine at flyer pixel coordinates. The
                // canvas scale maps 2480 px onto 595.28 pt, so both outputs share one layout.
                using (SKDocument document = SKDocument.CreatePdf(pdfBytes) ?? throw new InvalidDataException("無法輸出 PDF。"))
                {
                    SKCanvas page = document.BeginPage(595.2756f, 841.8898f);
                    page.Scale(A4Width / FlyerWidth, A4Height / FlyerHeight);
                    DrawFlyer(page);
                    document.EndPage();
                    document.Close();
                }

                // Both encodings finish before anything is written, so a layout or encode failure
                // leaves no new output files.
                string pdfPath = outputStem + ".pdf", imagePath = outputStem + ".png";
                // GetFullPath ensures a bare stem still yields a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputStem))!);
                using (FileStream saved = File.Create(imagePath)) png.SaveTo(saved);
                File.WriteAllBytes(pdfPath, pdfBytes.ToArray());
                return (pdfPath, imagePath);

                // Captures every measurement above and uses absolute flyer pixels. It keeps its
                // cursors local, so the second call (the PDF pass) draws exactly what the first
                // did.
                void DrawFlyer(SKCanvas canvas)
                {
                    canvas.Clear(FlyerPaper);
                    using var accentPaint = Paint(FlyerAccent);
                    using var inkPaint = Paint(FlyerInk);
                    using var mutedPaint = Paint(FlyerMuted);
                    using var whitePaint = Paint(SKColors.White);
                    using var rulePaint = Paint(FlyerRule);
                    using var blueFill = Paint(SKColor.Parse("#D8E9E5"));
                    using var galaFill = Paint(SKColor.Parse("#F3E8DF"));

                    canvas.DrawRoundRect(new SKRect(FlyerMargin, 114, 268, 184), 16, 16, inkPaint);
                    // The badge says sale or rent depending on whether Kind holds its default
                    // value.
                    DrawLines(canvas, [facts.Kind == default ? "出售" : "出租"], label, whitePaint, 150, 122);
                    DrawLines(canvas, region, label, mutedPaint, 306, 123);
                    DrawLines(canvas, title, heading, inkPaint, FlyerMargin, titleTop);
                    // The price panel spans from the top margin to 32 px above headerEnd.
                    canvas.DrawRoundRect(new SKRect(1788, FlyerMargin, 2368, headerEnd - 32), 24, 24, galaFill);
                    DrawLines(canvas, [facts.Kind == default ? "售價" : "月租"], label, accentPaint, 1834, 134);
                    DrawLines(canvas, priceLines, price, accentPaint, 1834, 186);
                    DrawLines(canvas, [amount[1]], label, accentPaint, 1836, 186 + priceLines.Count * LineHeight(price));

                    float photoY = headerEnd;
                    DrawHero(photos[0], FlyerMargin, photoY, FlyerContent, heroHeight, 2.15f);
                    photoY += heroHeight;
                    if (showStrip)
                    {
                        // Thumbnails split the width equally. Example: three thumbs give (2256 − 2
                        // × 22) / 3 ≈ 737.3 px each.
                        int thumbs = photos.Length - 1; float gap = 22, width = (FlyerContent - (thumbs - 1) * gap) / thumbs;
                        for (int i = 0; i < thumbs; i++) DrawHero(photos[i + 1], FlyerMargin + i * (width + gap), photoY + 20, width, 286, 2.45f);
                        photoY += 306;
                    }

                    // The cursor advances by the same increments used for specHeight and
                    // noteHeight, so the drawing lands inside the budgeted space.
                    float cursor = photoY + 35;
                    if (hasSpecs)
                    {
                        canvas.DrawRoundRect(new SKRect(FlyerMargin, cursor, 2368, cursor + specHeight), 25, 25, whitePaint);
                        DrawLines(canvas, ["物件資料"], subheading, inkPaint, 168, cursor + 26);
                        cursor += 100;
                        if (hasAddress)
                        {
                            DrawDetailRow(["地址"], address, 168, cursor, 2144);
                            cursor += detailRow(["地址"], address);
                        }
                        foreach (var row in specs)
                        {
                            // The two cells sit at x=168 and x=1270, each 1042 px wide.
                            for (int i = 0; i < row.Length; i++) DrawDetailRow(row[i].Title, row[i].Value, 168 + i * 1102, cursor, 1042);
                            cursor += row.Max(cell => detailRow(cell.Title, cell.Value));
                        }
                        cursor += 18;
                    }
                    foreach (var note in notes)
                    {
                        DrawLines(canvas, [note.Item1], label, mutedPaint, 168, cursor + 12);
                        DrawLines(canvas, note.Item2, body, inkPaint, 168, cursor + 64);
                        cursor += 80 + note.Item2.Count * LineHeight(body);
                    }

                    canvas.DrawRoundRect(new SKRect(FlyerMargin, footerTop, 2368, FlyerHeight - 112), 25, 25, inkPaint);
                    if (portrait != null)
                    {
                        // The portrait sits 35 px in from whichever side it is on.
                        float portraitX = brand.PortraitOnLeft ? FlyerMargin + 35 : 2368 - portraitWidth - 35;
                        var portraitBox = new SKRect(portraitX, footerTop + 33, portraitX + portraitWidth, FlyerHeight - 112);
                        // The tinted card stops 25 px above the box bottom, while the image is
                        // bottom-aligned to the box, so the figure extends below the card.
                        canvas.DrawRoundRect(new SKRect(portraitBox.Left, portraitBox.Top, portraitBox.Right, portraitBox.Bottom - 25), 20, 20, blueFill);
                        DrawFlyerImage(canvas, portrait, portraitBox, true, bottomAligned: true);
                    }
                    cursor = footerTop + 36;
                    DrawLines(canvas, agent, label, blueFill, contactX, cursor); cursor += agent.Count * LineHeight(label);
                    DrawLines(canvas, phone, subheading, whitePaint, contactX, cursor); cursor += phone.Count * LineHeight(subheading) + 18;
                    // A 2 px rule separates the name and phone from the disclosure.
                    canvas.DrawRect(new SKRect(contactX, cursor, contactX + contactWidth, cursor + 2), mutedPaint);
                    DrawLines(canvas, disclosure, detail, whitePaint, contactX, cursor + 26);

                    // Each call decodes the file again. The photo fills the box unless filling
                    // would scale it more than maxCrop times beyond fitting. Example: 4000×3000
                    // into 2256×1200 gives fill 0.564 and fit 0.4, a ratio of 1.41, so it fills.
                    // 3000×4000 gives 0.752 / 0.3 = 2.51 > 2.15, so it is contained.
                    void DrawHero(string path, float x, float top, float width, float height, float maxCrop)
                    {
                        using var bitmap = ReadPhoto(path);
                        var box = new SKRect(x, top, x + width, top + height);
                        using var clip = new SKRoundRect(box, 22, 22);
                        canvas.Save();
                        canvas.ClipRoundRect(clip, antialias: true);
                        // The ink fill shows as bars on the sides of a contained photo.
                        canvas.DrawRect(box, inkPaint);
                        float fill = Math.Max(width / bitmap.Width, height / bitmap.Height);
                        float fit = Math.Min(width / bitmap.Width, height / bitmap.Height);
                        bool contain = fill > fit * maxCrop;
                        DrawFlyerImage(canvas, bitmap, box, contain);
                        if (logo != null)
                        {
                            // The logo is anchored 24/20 px inside the top-left of the visible
                            // image, clamped to the box when the photo is cropped. Its size is the
                            // smaller of 22% of the visible width and 30% of the visible height.
                            float imageScale = contain ? fit : fill;
                            float imageX = Math.Max(x, box.MidX - bitmap.Width * imageScale / 2);
                            float imageY = Math.Max(top, box.MidY - bitmap.Height * imageScale / 2);
                            float mark = Math.Min(Math.Min(width, bitmap.Width * imageScale) * 0.22f,
                                                  Math.Min(height, bitmap.Height * imageScale) * 0.30f);
                            DrawFlyerImage(canvas, logo, new SKRect(imageX + 24, imageY + 20, imageX + 24 + mark, imageY + 20 + mark), true);
                        }
                        canvas.Restore();
                    }

                    // Draws a rule above the row, the label at x, and the value 245 px to the
                    // right.
                    void DrawDetailRow(IReadOnlyList<string> titles, IReadOnlyList<string> values, float x, float top, float width)
                    {
                        canvas.DrawRect(new SKRect(x, top, x + width, top + 2), rulePaint);
                        DrawLines(canvas, titles, label, mutedPaint, x, top + 13);
                        DrawLines(canvas, values, body, inkPaint, x + 245, top + 12);
                    }
                }
            }
            finally { portrait?.Dispose(); }
        }
        finally { logo?.Dispose(); }
    }

    /// <summary>
    /// Every height budget in ExportDm uses this 1.39× line pitch.
    /// </summary>
    static float LineHeight(SKFont font) => font.Size * 1.39f;
    static void DrawLines(SKCanvas canvas, IReadOnlyList<string> lines, SKFont font, SKPaint paint, float x, float y)
    {
        // Ascent is negative, so subtracting it places the top of the first line at y.
        float baseline = y - font.Metrics.Ascent;
        foreach (string line in lines) { canvas.DrawText(line, x, baseline, SKTextAlign.Left, font, paint); baseline += LineHeight(font); }
    }
    /// <summary>
    /// Scales to contain or to cover and centres horizontally, either vertically centred or
    /// bottom-aligned. It does not clip, so covering callers clip first.
    /// </summary>
    static void DrawFlyerImage(SKCanvas canvas, SKBitmap bitmap, SKRect box, bool contain, bool bottomAligned = false)
    {
        float scale = contain ? Math.Min(box.Width / bitmap.Width, box.Height / bitmap.Height)
            : Math.Max(box.Width / bitmap.Width, box.Height / bitmap.Height);
        float width = bitmap.Width * scale, height = bitmap.Height * scale;
        float top = bottomAligned ? box.Bottom - height : box.MidY - height / 2;
        canvas.DrawBitmap(bitmap,
            new SKRect(box.MidX - width / 2, top, box.MidX + width / 2, top + height),
            new SKSamplingOptions(SKFilterMode.Linear), null);
    }
    static SKTypeface Typeface() => SKTypeface.FromFamilyName("Microsoft JhengHei")
        ?? throw new InvalidOperationException("找不到微軟正黑體，無法確保中文字完整顯示。");
    static SKPaint Paint(SKColor color) => new() { Color = color, IsAntialias = true };

    /// <summary>
    /// The caller owns the returned bitmap. Missing, empty or over-20-MiB files are rejected, and
    /// pixel count is checked from the header before any decode.
    /// </summary>
    public static SKBitmap ReadPhoto(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length is 0 or > 20 * 1024 * 1024) throw new InvalidDataException("圖片不存在或超過 20 MB。");
        using SKData data = SKData.Create(path) ?? throw new InvalidDataException("無法讀取圖片。");
        using SKCodec codec = SKCodec.Create(data) ?? throw new InvalidDataException("無法讀取圖片。");
        // The long cast avoids int overflow: 50000 × 50000 = 2.5e9 exceeds int's range.
        if ((long)codec.Info.Width * codec.Info.Height > 60_000_000) throw new InvalidDataException("圖片超過六千萬像素。");
        // Files whose encoded origin is top-left decode straight from the codec. Other origins
        // take a separate path through SKImage.
        if (codec.EncodedOrigin == SKEncodedOrigin.TopLeft) return SKBitmap.Decode(codec) ?? throw new InvalidDataException("圖片損毀。");
        using SKImage decoded = SKImage.FromEncodedData(data) ?? throw new InvalidDataException("圖片損毀。");
        return SKBitmap.FromImage(decoded) ?? throw new InvalidDataException("圖片損毀。");
    }

    /// <summary>
    /// Always aligns the image to the box bottom, clipped to the box. Generate uses it for the logo
    /// stamp.
    /// </summary>
    static void Image(SKCanvas canvas, string path, SKRect box, bool contain = false)
    {
        using SKBitmap bitmap = ReadPhoto(path);
        float scale = contain ? Math.Min(box.Width / bitmap.Width, box.Height / bitmap.Height)
                              : Math.Max(box.Width / bitmap.Width, box.Height / bitmap.Height);
        float width = bitmap.Width * scale, height = bitmap.Height * scale;
        canvas.Save();
        canvas.ClipRect(box);
        canvas.DrawBitmap(bitmap, new SKRect(box.MidX - width / 2, box.Bottom - height, box.MidX + width / 2, box.Bottom), new SKSamplingOptions(SKFilterMode.Linear), null);
        canvas.Restore();
    }

    /// <summary>
    /// Hashes file content with SHA-256 as uppercase hex, so copies under different names compare
    /// equal.
    /// </summary>
    public static string PhotoHash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Caps the longest side at 768 px and never upscales. Example: 4000×3000 gives scale 0.192 and
    /// a 768×576 result. The white clear flattens any transparency before the JPEG encode.
    /// </summary>
    public static byte[] CoverLayoutThumbnail(string path)
    {
        using var bitmap = ReadPhoto(path);
        float scale = Math.Min(1, 768f / Math.Max(bitmap.Width, bitmap.Height));
        using var resized = new SKBitmap(Math.Max(1, (int)(bitmap.Width * scale)),
            Math.Max(1, (int)(bitmap.Height * scale)), false);
        using (var canvas = new SKCanvas(resized))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bitmap, new SKRect(0, 0, resized.Width, resized.Height),
                new SKSamplingOptions(SKFilterMode.Linear), null);
        }
        using var data = resized.Encode(SKEncodedImageFormat.Jpeg, 88)
            ?? throw new InvalidDataException("無法縮小首圖以供 AI 排版。");
        return data.ToArray();
    }

    /// <summary>
    /// Carriage returns are removed and each \n starts a new paragraph. Every paragraph yields at
    /// least one line, even an empty one, so blank lines keep their height.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, SKFont font, float width)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        var result = new List<string>();
        // CJK properties often contain no ASCII spaces. Measuring grapheme clusters keeps Chinese from overflowing
        // without hyphenating an address or treating an emoji sequence as text that can never find a break point.
        foreach (string paragraph in text.Replace("\r", "", StringComparison.Ordinal).Split('\n'))
        {
            var line = new StringBuilder();
            var elements = System.Globalization.StringInfo.GetTextElementEnumerator(paragraph);
            while (elements.MoveNext())
            {
                string current = elements.GetTextElement();
                // A single grapheme wider than the limit can never fit, so the call throws instead
                // of looping or overflowing.
                if (font.MeasureText(current) > width) throw new InvalidDataException("文字無法放入安全區。");
                // Greedy breaking: the line is flushed only when adding the next cluster would
                // exceed the width. A line's first cluster never causes a break, so no empty lines
                // are produced mid-paragraph.
                if (line.Length > 0 && font.MeasureText(line + current) > width) { result.Add(line.ToString()); line.Clear(); }
                line.Append(current);
            }
            result.Add(line.ToString());
        }
        return result;
    }

    /// <summary>
    /// Re-wraps, shrinking 2 px per step, until the lines fit the box height; no content is ever
    /// cut. Example: at size 36 the floor is 25.92, so it tries 36, 34 … 26, then 24, and throws if
    /// 24 still fails.
    /// </summary>
    static void Text(SKCanvas canvas, string text, SKRect box, float size, SKColor color, bool shrink = false)
    {
        using SKTypeface typeface = Typeface();
        using var font = new SKFont(typeface, size, 1, 0);
        using var paint = Paint(color);
        const float leading = 1.45f;
        IReadOnlyList<string> lines;
        for (;;)
        {
            lines = Wrap(text, font, box.Width);
            if (lines.Count * font.Size * leading <= box.Height) break;
            if (!shrink || font.Size <= size * 0.72f) throw new InvalidDataException("文字超出安全區，請縮短標題或改用其他版型；未截斷任何內容。");
            font.Size -= 2;
        }

        // This uses its own 1.45 leading, not LineHeight's 1.39.
        float baseline = box.Top - font.Metrics.Ascent;
        foreach (string line in lines)
        {
            canvas.DrawText(line, box.Left, baseline, SKTextAlign.Left, font, paint);
            baseline += font.Size * leading;
        }
    }

    static void Save(SKBitmap bitmap, string path, SKEncodedImageFormat format, int quality = 90)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData data = image.Encode(format, quality);
        // Writing to a unique temp file beside the target means the target is replaced only after
        // the encoded data is fully written. The finally removes the temp file if the move did not
        // happen.
        string temp = path + "." + Guid.NewGuid() + ".tmp";
        try
        {
            using (FileStream output = File.Create(temp)) data.SaveTo(output);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static MarketingAssets Generate(PropertyDraft property, BrandProfile brand, string outputDirectory,
        PropertyVersion? version = null, int? portalLayoutIndex = null, bool squareCover = false,
        string? illustrationPath = null)
    {
        property.Facts.RequireSupportedProperty();
        version?.Facts.RequireSupportedProperty();
        property.Facts.Validate(false);
        brand.Validate();
        // With no photos, the illustration becomes the only source and the output is marked
        // illustrated.
        bool illustrated = property.OriginalPhotos.Length == 0;
        if (illustrated && illustrationPath == null)
            throw new InvalidOperationException("請先加入實景照，或按「AI 排版並預覽首圖」製作示意圖。");
        string[] sources = illustrated ? [illustrationPath!] : property.OriginalPhotos;
        PublicProperty facts = property.Facts;
        if (brand.LogoPath != null)
            using (SKBitmap logo = ReadPhoto(brand.LogoPath))
                if (!logo.Pixels.Any(pixel => pixel.Alpha == 0))
                    throw new InvalidDataException("Logo 請使用已去背的透明 PNG，照片上不會加白底。請先更換 Logo 圖片。");
        // Each source is hashed once. The hashes feed the style check, the brand-asset exclusion
        // and the cache key.
        var files = sources.Select(path => new { Path = path, Hash = PhotoHash(path) }).ToArray();
        CoverLayout? layout = property.CoverLayout;
        // A saved style is reused only when it was recorded for this same first photo's content
        // and names a known style.
        string? style = layout is not null && layout.PhotoSha256 == files[0].Hash && CoverLayout.IsStyle(layout.Style)
            ? layout.Style : null;
        var brandHashes = new HashSet<string>(
            new[] { brand.LogoPath, brand.LineQrPath, brand.PortraitPath }
                .Where(path => !string.IsNullOrEmpty(path)).Select(path => PhotoHash(path!)),
            StringComparer.OrdinalIgnoreCase);
        // Picks the first source that is not the portal layout photo (by index, path or layout
        // file name), does not match a brand asset's content, and whose file name does not match
        // logo, QR or document keywords.
        string[] coverSources = files.Where((_, index) => index != portalLayoutIndex)
            .Where(file => !brandHashes.Contains(file.Hash)
                && !string.Equals(file.Path, property.PortalLayoutPhoto, StringComparison.OrdinalIgnoreCase)
                && !PortalPhotoSections.HasLayoutFileName(file.Path)
                && !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(file.Path),
                    "logo|QR[\\s_-]*(?:code|碼)|二維碼|謄本|委託書|內部文件|屋主資料",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            .Take(1).Select(file => file.Path).ToArray();
        if (coverSources.Length == 0) throw new InvalidOperationException("請先加入一張可用於廣告的實景照片。");
        // Any change to facts, brand, photos, style, options, price drop or logo/QR content yields
        // a new folder. Identical inputs reuse one, and changing the renderer tag invalidates all
        // earlier folders.
        string digest = DataJson.Hash(new
        {
            renderer = "listing-cover-brush-204d", illustrated, f = facts,
            brand, Files = files, style, squareCover, coverSources, PriceDropWan = version?.PriceDropWan,
            PriceDropPercent = version?.PriceDropPercent, LogoHash = brand.LogoPath is { Length: > 0 }
                ? PhotoHash(brand.LogoPath) : null, QrHash = brand.LineQrPath is { Length: > 0 }
                ? PhotoHash(brand.LineQrPath) : null
        });
        string directory = Path.Combine(outputDirectory, digest);
        Directory.CreateDirectory(directory);
        string cover = Path.Combine(directory, "cover.jpg");
        // The cover is rendered only when any of the five expected outputs is missing, waited on
        // synchronously.
        if (new[] { "cover.jpg", "cover.png", "story.jpg", "story.png", "listing.json" }
            .Any(name => !File.Exists(Path.Combine(directory, name))))
            Task.Run(() => ListingCover.RenderAsync(facts, brand, version, coverSources, style, directory,
                squareCover, illustrated)).GetAwaiter().GetResult();

        // The cover comes first, and the photo it was made from is not exported again. Each
        // photo's index in OriginalPhotos is what portalLayoutIndex is compared against.
        var lines = new List<string> { cover };
        bool coverSkipped = illustrated;
        for (int index = 0; index < property.OriginalPhotos.Length; index++)
        {
            string path = property.OriginalPhotos[index];
            if (!coverSkipped && index != portalLayoutIndex && string.Equals(path, coverSources[0], StringComparison.Ordinal))
            {
                coverSkipped = true;
                continue;
            }
            string output = Path.Combine(directory, $"photo-{lines.Count:D2}.jpg");
            using SKBitmap original = ReadPhoto(path);
            // Caps the longest side at 1800 px. Example: 4000×3000 gives scale 0.45 and a
            // 1800×1350 result.
            float scale = Math.Min(1, 1800f / Math.Max(original.Width, original.Height));
            using var resized = new SKBitmap(Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale)), false);
            using var canvas = new SKCanvas(resized);
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(original, new SKRect(0, 0, resized.Width, resized.Height), new SKSamplingOptions(SKFilterMode.Linear), null);
            // The portal layout photo is only resized and saved at JPEG 95, with no logo or
            // caption.
            if (portalLayoutIndex == index)
            {
                string layoutOutput = Path.Combine(directory, $"layout-{lines.Count:D2}.jpg");
                Save(resized, layoutOutput, SKEncodedImageFormat.Jpeg, 95);
                // A portal plan reads the layout at its own index, also when it came before the
                // cover's photo.
                lines.Insert(index, layoutOutput);
            }
            else
            {
                if (brand.LogoPath != null)
                {
                    // The logo goes in the top-right corner. Example at 1800×1350: margin 33.75
                    // and size min(324, 324) = 324.
                    float margin = Math.Min(resized.Width, resized.Height) * .025f;
                    float size = Math.Min(resized.Width * .18f, resized.Height * .24f);
                    var logoBox = new SKRect(resized.Width - margin - size, margin, resized.Width - margin, margin + size);
                    Image(canvas, brand.LogoPath, logoBox, true);
                }
                using var caption = Paint(new SKColor(255, 255, 255, 225));
                // The bar is 12% of the height with a 72 px minimum; at 1350 px tall it is 162.
                // The white is about 88% opaque.
                float barHeight = Math.Max(72, resized.Height * .12f);
                canvas.DrawRect(new SKRect(0, resized.Height - barHeight, resized.Width, resized.Height), caption);
                // The starting size is min(36, width / 24), so 36 at 1800 px wide. Text may shrink
                // to fit but throws rather than truncating.
                Text(canvas, brand.AgentName + " · " + brand.Contact,
                    new SKRect(20, resized.Height - barHeight + 10, resized.Width - 20, resized.Height - 8),
                    Math.Min(36, resized.Width / 24f), SKColor.Parse("#20354B"), true);
                Save(resized, output, SKEncodedImageFormat.Jpeg, 85);
                lines.Add(output);
            }
        }
        // Names the cover's origin for ListingCover.Review: the illustration, or the chosen
        // photo's file name.
        string source = illustrated ? "AI 建築示意圖" : "實拍照 " + Path.GetFileName(coverSources[0]);
        return new MarketingAssets(cover, lines.ToArray()) { Review = ListingCover.Review(directory, source) };
    }

    public static readonly string[] TemplateNames = ["出售住宅", "透天", "店面", "土地", "出租住宅", "出租店面"];
    static readonly SKColor FlyerPaper = SKColor.Parse("#F8F7F3"), FlyerInk = SKColor.Parse("#142F38");
    static readonly SKColor FlyerAccent = SKColor.Parse("#A33D2D"), FlyerMuted = SKColor.Parse("#456267");
    static readonly SKColor FlyerRule = SKColor.Parse("#DBE3DF");
}
