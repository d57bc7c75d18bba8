/*
 * Redraws a logo image as a cropped, single-colour PNG whose alpha says how much of each pixel
 * belongs to the mark. Transform buffers and decodes the input, then picks one coverage source. If
 * the file's SHA-256 matches an entry in Reviewed, that entry's per-code rule is used. Otherwise a
 * solid border colour found by FindUniformMatte is used, and failing that, plain alpha followed by
 * RemoveEnclosedLightShapes. Coverage is multiplied by alpha into a byte mask, ContentBounds trims
 * empty margins, and Encode writes the result. Undecodable or zero-sized images and fully empty
 * masks return the original bytes untouched.
 */
using SkiaSharp;

namespace Melsavio.Services;

internal static class PilotCardLogo
{
    /// <summary>
    /// Every output pixel takes this colour; only its alpha varies, and that alpha comes from the
    /// mask.
    /// </summary>
    internal static readonly SKColor Ink = new(0xC5, 0xDF, 0xF7);

    /// <summary>
    /// None marks the generic path: Coverage returns 1 for it, so coverage comes from the matte or
    /// from alpha alone.
    /// </summary>
    private enum Treatment
    {
        None, LightMatte, Macau, Auric, RemoveYellow, TonalSymbol, Copa, LightOnDark, Dark, Dat, White,
        Tianjin, Blue, Koryo, Norwegian, Precision, Chromatic, Solomon, Turkish, Gold, Virgin, People,
        SriLankan
    }

    /// <summary>
    /// Keyed case-insensitively by code. An entry applies only when its hash equals the SHA-256 of
    /// the exact input bytes, so any other file under the same code falls back to the matte or
    /// alpha path. The same hash may sit under several codes, as for NOZ and NSZ.
    /// </summary>
    private static readonly Dictionary<string, (string Hash, Treatment Treatment)> Reviewed = new(
        StringComparer.OrdinalIgnoreCase)
    {
        ["AHX"] = ("6AA936188E101CE121CE1FF9587A6BB2A50FD299EF09A8FAC1FC54FF3C5114EF", Treatment.LightMatte),
        ["AMU"] = ("1FFF129130728029ECB57D58C88224E9B618AAD2A8C1C5621D53F1F73B94309E", Treatment.Macau),
        ["AUK"] = ("8F9F69127D3346E7D223E6318802AE60F87D2279AC2205551BF6A93057B674E7", Treatment.Auric),
        ["AUR"] = ("0C5AC20E3374D5B42DC27DE764D7A29C4ED93429D7F89A637F67E3DB56132B81", Treatment.RemoveYellow),
        ["BAW"] = ("3F7853B2E9670AA07B9712C50EF69A953C7A3159EA70A4257FD872F2522B3DD2", Treatment.TonalSymbol),
        ["CMP"] = ("64484A07ACF1DE519D8A13AEA8B90E4F45E04A2169DF4067B28F111E7BD4F9F3", Treatment.Copa),
        ["DKH"] = ("61E8982F92AF8FFE82784F9969CF0722004D8B24DE070AAED3645502B0D2D3EF", Treatment.LightOnDark),
        ["DTA"] = ("F2DC56ECECF69CC8D958F6B4A427AB890D51268EDA0CA2424AF1A0D171C3FA07", Treatment.Dark),
        ["DTR"] = ("B29F31EB295CDFB95015D3747F11B457CE6F11DEE14059424C89D6442F39F268", Treatment.Dat),
        ["EXS"] = ("5F289D8836EE060C28C66CA0D289EB0102CD34F651656876EB943D830A4C6528", Treatment.White),
        ["GCR"] = ("3DF1DABCB03135DB29F6550FFC37CBFE550049A101693C258458E63F68684437", Treatment.Tianjin),
        ["IBB"] = ("2E9466C386FD77D058DC96064561C0E2C245713D97149B1F9201CFE64A366567", Treatment.LightMatte),
        ["IGO"] = ("CA7E12F5377FBF2B351E152BBDA079E217DD84B2C57A7E75B28FAEE22E1AE687", Treatment.White),
        ["KMF"] = ("B2BD4199E7A1C3D92E1B0740B3D753C1273954C2D85391D516ACDF3ED693274C", Treatment.Blue),
        ["KNE"] = ("1135C52954F308761470595C1B8508C5980D34357D630E24D6E3D339699CCC97", Treatment.White),
        ["KOR"] = ("69FC4D53F46C2A83898A23E4C8ED2EC12CBB517A967960FBAF1673E09644EB87", Treatment.Koryo),
        ["LKE"] = ("EEB55109508E116E8FAE580C3555A4DB991EEB0DEEA757B1502AF1998FC59E6D", Treatment.LightOnDark),
        ["MMA"] = ("F573B5C2DB09D62EA57DB46EFB7F7734CBF0A4BFB023F70C4A895D97E9AA2BB2", Treatment.RemoveYellow),
        ["NOZ"] = ("7AA3258607F6F1A73890DC458A57A3823E070DFA7C6625B1E4ECC6E121ECFF1E", Treatment.Norwegian),
        ["NSZ"] = ("7AA3258607F6F1A73890DC458A57A3823E070DFA7C6625B1E4ECC6E121ECFF1E", Treatment.Norwegian),
        ["NWS"] = ("E652DD755ADEC7D94499F2015A23B53551C2CE900C2BBCFCFD68094043CA0E11", Treatment.LightOnDark),
        ["PFZ"] = ("A1ACF21B1474DDD0A62FDB9D16C771FC937D7CD5DA671C5B5E9A8966FD44E237", Treatment.White),
        ["PRF"] = ("8FAF7C8382BB843A07E5DF1318BED3B787619FF2F273FF118A686654F5F69FB0", Treatment.Precision),
        ["RBA"] = ("93BF3698B472511C8738973776DAACA4C228928D74A8065A9D17E14208844FC5", Treatment.Dark),
        ["RNA"] = ("41160FD068C8F405E8D281459D14B0823CCDC130A9FD8606044FA1BEB1914D97", Treatment.TonalSymbol),
        ["RWD"] = ("982D192AD97F29AAC333E786B545473B2A385929B16E76B0499121AB66B7F568", Treatment.TonalSymbol),
        ["SAA"] = ("D658B7BE04CD3BA5F980C9F9A1EF48608DA71D364870F0BE8A7EB525DFAD7F36", Treatment.TonalSymbol),
        ["SEJ"] = ("B79151ACE8938EBD7055BB653E630146A329018B9B8D8883226663B11BB0B579", Treatment.LightOnDark),
        ["SKY"] = ("61F7BB321845212908692F6EA6BE62843162843C04DF783D8C19B9207E004EAE", Treatment.Chromatic),
        ["SOL"] = ("955B67E9EBF8A0929D5B1034D809ED6FB2CF8A86F24C78B751A02E1FAA468BD6", Treatment.Solomon),
        ["TGW"] = ("0E1CE2AA6DFE37DCC1C9CA18B694449FBA5D8E083D6003EE21AE5C37829919DA", Treatment.Dark),
        ["THA"] = ("F1F7A0AFEE0A69F68D384E196B0AA79D918AEAE51E1DB008D39E5780C551646F", Treatment.RemoveYellow),
        ["THY"] = ("4B253E00812D0CF8C0E5E1BC35B7EFA8A24769A0BB039A0A93EDAEDE0F656FA9", Treatment.Turkish),
        ["TPC"] = ("EE7D4C6E731C3733738D45813D905731693D74C83EF698BEDF9D35A807A20859", Treatment.RemoveYellow),
        ["UAE"] = ("6D5615294F2B7F0C947978ACA4E42D5E29C07805D3B96D60797F1784EDCAE0B4", Treatment.White),
        ["UPS"] = ("D462E1F5273399E4B15FB2C167A9AB8519294B4BD0F4409B9B2E86663DDA640A", Treatment.Gold),
        ["UZB"] = ("E9E070E554E27FA8FD7756C2BADCAD9BF505C3EE2B443FB2EDCEA010A9C555EA", Treatment.RemoveYellow),
        ["VOZ"] = ("F6640745C589F14AA6147BA74AA17B49C1C8289254799F79641918DB9C459112", Treatment.Virgin),
        ["IRC"] = ("04143255B7F79A1740B2D408064B80C3F1943AC99A5C1006D261DD3CE2356D6C", Treatment.LightMatte),
        ["MAI"] = ("611125AEB8883BB402C4482344020F9BC0E50EC152AD9038F16356321F6284F7", Treatment.LightMatte),
        ["PEV"] = ("5B22D4803E3C79DA279D2ECD7AC0EFDB112638CF7BD4750BCF26C07654F8D550", Treatment.People),
        ["SDR"] = ("F09544AD26845461730AD9FEFE0DF4CE60A717DDE62F2E08B3FEFA27E6F3FB06", Treatment.LightMatte),
        ["MSA"] = ("5DA237903F6AC80D02779D2C0E3A7EFD86D9908EB129549CF245AC4C6E253BA6", Treatment.RemoveYellow),
        ["TTL"] = ("7455C49A3F3B61528C942760CA9F8039D5C6D2F6D4D7754C1C5EDEDCAA95DF2C", Treatment.LightMatte),
        ["ALK"] = ("2EB14FA9EC601A33D6055BE66A40E80AE6CDA5BDD9FEB0836987091D99E0A607", Treatment.SriLankan),
    };

    /// <summary>
    /// Redraws a logo as one-colour <see cref="Ink"/> for the pilot card: the coverage of each
    /// pixel comes from the reviewed treatment of this exact logo file, else from its solid matte,
    /// else from its alpha; the result is cropped to the inked content and PNG-encoded.
    /// </summary>
    internal static byte[] Transform(Stream stream, string code)
    {
        // Buffering the whole stream lets the same bytes be decoded, hashed and, on the early
        // exits, returned as they came.
        using var raw = new MemoryStream();
        stream.CopyTo(raw);
        var bytes = raw.ToArray();

        using var decoded = SKBitmap.Decode(bytes);
        if (decoded is null || decoded.Width == 0 || decoded.Height == 0)
            return bytes;
        // Pixels are read as Rgba8888 colours; if the copy yields null, the decoded bitmap is used
        // in its own format.
        using var source = decoded.Copy(SKColorType.Rgba8888) ?? decoded;
        int width = source.Width, height = source.Height;
        var pixels = source.Pixels;

        // The hash covers the encoded file, not the pixels, so a re-saved copy of the same picture
        // no longer matches its reviewed entry.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        // A null code becomes empty, which no key matches, so such a call takes the generic path.
        var treatment = Reviewed.TryGetValue(code ?? string.Empty, out var reviewed)
                        && string.Equals(reviewed.Hash, hash, StringComparison.OrdinalIgnoreCase)
            ? reviewed.Treatment
            : Treatment.None;
        // The border search runs only without a reviewed treatment; a matte, once found, replaces
        // Coverage for every pixel.
        var matte = treatment == Treatment.None ? FindUniformMatte(pixels, width, height) : null;

        var mask = new byte[pixels.Length];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                var pixel = pixels[i];
                var coverage = matte is SKColor background
                    ? MatteCoverage(pixel, background)
                    : Coverage(treatment, pixel, x, y, width, height, code ?? string.Empty);
                // Coverage in 0..1 is scaled by the pixel's own alpha, so transparent pixels never
                // ink. Example: coverage 0.5 at alpha 200 gives 100.
                mask[i] = (byte)Math.Clamp(Math.Round(coverage * pixel.Alpha), 0, 255);
            }
        // Only the plain-alpha path gets the flood fill, since there the mask is just alpha and
        // light shapes inside the mark would otherwise print as solid ink.
        if (treatment == Treatment.None && matte is null)
            RemoveEnclosedLightShapes(pixels, mask, width, height);

        // If no mask byte is non-zero there is nothing to draw, and the input is returned
        // unchanged.
        if (ContentBounds(mask, width, height) is not SKRectI bounds)
            return bytes;
        using var ink = new SKBitmap(bounds.Width, bounds.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        for (var y = 0; y < bounds.Height; y++)
            for (var x = 0; x < bounds.Width; x++)
                ink.SetPixel(x, y, Ink.WithAlpha(mask[(bounds.Top + y) * width + bounds.Left + x]));
        return Encode(ink);
    }

    /// <summary>
    /// Returns the share of a pixel that belongs to the mark under a reviewed treatment, in 0..1.
    /// Each local helper is a Ramp over a colour measure. Fixed coordinates such as x &lt; 64 or y
    /// &lt; 61 address the pixel grid of the hash-matched file, and outside those regions the
    /// result is 1 or 0 as written.
    /// </summary>
    private static double Coverage(Treatment treatment, SKColor pixel, int x, int y, int width, int height, string code)
    {
        var r = pixel.Red;
        var g = pixel.Green;
        var b = pixel.Blue;
        var low = Math.Min(r, Math.Min(g, b));
        // White ramps on the darkest channel: low 175 gives (175 - 110) / 130 = 0.5.
        double White() => Ramp(low, 110, 240);
        double Light() => Ramp(Math.Min(r, g), 65, 165);
        // The byte difference is an int and may be negative, which Ramp clamps to 0; Blue behaves
        // the same way.
        double Yellow() => Ramp(Math.Min(r, g) - b, 10, 75);
        double Blue() => Ramp(b - r, 10, 125);
        var high = Math.Max(r, Math.Max(g, b));

        // Most arms either invert a ramp so dark pixels ink, or keep light ones. Solomon and
        // TonalSymbol map Rec. 709 luminance onto 0.2..1 inside their region: black gives 1 and
        // white gives 0.2, so even the lightest symbol pixel keeps some ink. LightOnDark and White
        // branch on the codes LKE and PFZ, and Precision drops the last three columns. Unlisted
        // treatments, None included, return 1.
        return treatment switch
        {
            Treatment.LightMatte => 1 - Ramp(low, 110, 185),
            Treatment.Macau => x < 64 ? White() : 1,
            Treatment.Auric => Ramp(Math.Min(r, g), 45, 130),
            Treatment.RemoveYellow => 1 - Yellow(),
            Treatment.LightOnDark =>
                code.Equals("LKE", StringComparison.OrdinalIgnoreCase) ? Math.Max(Ramp(low, 180, 245), Yellow() * Ramp(r, 180, 250)) : Light(),
            Treatment.Dark => 1 - Ramp(high, 65, 170),
            Treatment.White => code.Equals("PFZ", StringComparison.OrdinalIgnoreCase)
                ? Ramp(low, 195, 250) : White(),
            Treatment.Blue => Blue(),
            Treatment.Koryo => y < 61 ? Blue() : 0,
            Treatment.Dat => x < 74 ? White() : 1,
            Treatment.Tianjin => x < 64 ? Yellow() : 1,
            Treatment.Norwegian => Math.Max(White(), Blue()),
            Treatment.Precision => x >= width - 3
                ? 0 : Math.Max(White(), x < width * 0.67 ? Yellow() * Ramp(r - g, 0, 60)
                * Ramp(r, 130, 240) : 0),
            Treatment.Chromatic => Ramp(high - low, 10, 45),
            Treatment.Solomon => y < 44 ? .2 + .8 * (1 - (.2126 * r + .7152 * g + .0722 * b) / 255) : 1,
            Treatment.Turkish => x < 135 ? White() : 1,
            Treatment.Gold => Ramp(g, 80, 165),
            Treatment.People => 1 - Ramp(low, 155, 185),
            Treatment.SriLankan => x >= 94 && y >= 18 ? 1 - low / 255.0 : 1,
            Treatment.Virgin => x < 129 ? Ramp(r - Math.Max(g, b), 20, 125) : 1,
            Treatment.TonalSymbol => IsSymbol(code, x, y, width, height)
                ? .2 + .8 * (1 - (.2126 * r + .7152 * g + .0722 * b) / 255) : 1,
            _ => 1,
        };
    }

    /// <summary>
    /// Limits TonalSymbol's luminance rule to a fixed region per code; outside it Coverage returns
    /// 1. Codes not listed treat the whole image as symbol.
    /// </summary>
    private static bool IsSymbol(string code, int x, int y, int width, int height) => code.ToUpperInvariant() switch
    {
        "BAW" => x > 138 && y < 22,
        "RNA" => x < 112,
        "RWD" => x < 90,
        "SAA" => y < 33,
        _ => true,
    };

    /// <summary>
    /// Linear from 0 at start to 1 at end, clamped outside that range: Ramp(150, 110, 190) is 0.5.
    /// Every caller passes end above start, so the ramp rises.
    /// </summary>
    private static double Ramp(double value, double start, double end)
        => Math.Clamp((value - start) / (end - start), 0, 1);

    /// <summary>
    /// Finds a solid rectangular matte. A logo with the same translucent modulation reaching
    /// every edge is content; the uniform air between the logo and its bounding box is not.
    /// </summary>
    private static SKColor? FindUniformMatte(SKColor[] pixels, int width, int height)
    {
        // With fewer than three pixels on either side there is no interior to tell apart from a
        // border, so no matte is reported.
        if (width < 3 || height < 3) return null;

        // Top and bottom rows are taken in full, then the side columns without their corners, so
        // each border pixel is listed once: 2w + 2h - 4 entries.
        var edge = new List<SKColor>(2 * width + 2 * height - 4);
        for (var x = 0; x < width; x++)
        {
            edge.Add(pixels[x]);
            edge.Add(pixels[(height - 1) * width + x]);
        }
        for (var y = 1; y < height - 1; y++)
        {
            edge.Add(pixels[y * width]);
            edge.Add(pixels[y * width + width - 1]);
        }

        var counts = new Dictionary<uint, int>();
        var candidate = default(SKColor);
        var candidateCount = 0;
        foreach (var color in edge)
        {
            // Only near-opaque colours (alpha 250 or more) vote. The candidate is the most
            // frequent exact packed colour, and on a tie the first colour to reach that count
            // wins.
            if (color.Alpha < 250) continue;
            var key = (uint)color;
            var count = counts.GetValueOrDefault(key) + 1;
            counts[key] = count;
            if (count > candidateCount) { candidate = color; candidateCount = count; }
        }

        var matching = 0;
        foreach (var color in edge)
            if (color.Alpha >= 250 && Distance(color, candidate) <= 12) matching++;
        // At least 90% of all border pixels, translucent ones included, must be opaque and within
        // 12 per channel of the candidate. A 100 by 50 image has 296 border pixels and needs 267.
        // With no opaque border pixel the count is 0, so the result is null.
        return matching >= edge.Count * .9 ? candidate : null;
    }

    /// <summary>
    /// Each channel's distance from the matte is divided by the farthest that channel can lie from
    /// it, so an extreme value reaches 1. With background 200 the divisor is 200: a channel of 0
    /// gives 1 and one of 255 gives 0.275. The divisor is at least 128, so it is never zero. The
    /// largest channel wins.
    /// </summary>
    private static double MatteCoverage(SKColor pixel, SKColor matte)
    {
        static double Channel(byte value, byte background)
            => Math.Abs(value - background) / (double)Math.Max(background, 255 - background);

        return Math.Max(Channel(pixel.Red, matte.Red), Math.Max(Channel(pixel.Green, matte.Green),
                                                                Channel(pixel.Blue, matte.Blue)));
    }

    /// <summary>
    /// Largest per-channel difference; alpha is ignored.
    /// </summary>
    private static int Distance(SKColor a, SKColor b)
        => Math.Max(Math.Abs(a.Red - b.Red), Math.Max(Math.Abs(a.Green - b.Green),
                                                      Math.Abs(a.Blue - b.Blue)));

    /// <summary>
    /// Fades light shapes that cannot be reached from the crop's edge. Light areas
    /// connected to the edge keep their coverage.
    /// </summary>
    private static void RemoveEnclosedLightShapes(SKColor[] pixels, byte[] mask, int width, int height)
    {
        // A pixel counts as light when every channel is at least 220.
        static bool Light(SKColor pixel) => Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue)) >= 220;
        var exterior = new bool[pixels.Length];
        var queue = new Queue<int>();
        void Visit(int index)
        {
            // The fill spreads through pixels that are nearly empty (mask 8 or less) or light, and
            // stops at darker inked pixels. Marking exterior before enqueuing keeps each index in
            // the queue at most once.
            if (exterior[index] || (mask[index] > 8 && !Light(pixels[index]))) return;
            exterior[index] = true;
            queue.Enqueue(index);
        }
        // Seeds come from every border pixel; corners are offered twice, which the exterior check
        // absorbs.
        for (var x = 0; x < width; x++)
        {
            Visit(x);
            Visit((height - 1) * width + x);
        }
        for (var y = 0; y < height; y++)
        {
            Visit(y * width);
            Visit(y * width + width - 1);
        }
        // Breadth-first fill over the four direct neighbours, so diagonal gaps do not connect.
        while (queue.Count > 0)
        {
            var index = queue.Dequeue();
            var x = index % width;
            var y = index / width;
            if (x > 0) Visit(index - 1);
            if (x + 1 < width) Visit(index + 1);
            if (y > 0) Visit(index - width);
            if (y + 1 < height) Visit(index + width);
        }

        // Light pixels the fill never reached are faded by how light they are. A darkest channel
        // of 240 keeps 15/255 of the mask, so 255 becomes 15, and pure white drops to 0.
        for (var i = 0; i < mask.Length; i++)
            if (!exterior[i] && Light(pixels[i]))
                mask[i] = (byte)(mask[i] * (255 - Math.Min(pixels[i].Red,
                    Math.Min(pixels[i].Green, pixels[i].Blue))) / 255);
    }

    /// <summary>
    /// Right and bottom are exclusive. If every byte is 0, right stays 0 and left stays width, so
    /// null is returned. A single inked pixel at (5, 3) gives a 1 by 1 rectangle from (5, 3) to (6,
    /// 4).
    /// </summary>
    private static SKRectI? ContentBounds(byte[] mask, int width, int height)
    {
        var left = width;
        var top = height;
        var right = 0;
        var bottom = 0;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                if (mask[y * width + x] == 0) continue;
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x + 1);
                bottom = Math.Max(bottom, y + 1);
            }
        return right > left && bottom > top ? new SKRectI(left, top, right, bottom) : null;
    }

    private static byte[] Encode(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        // PNG keeps the alpha channel that carries the mask.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
