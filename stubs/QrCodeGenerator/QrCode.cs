// Stand-in for Net.Codecrete.QrCodeGenerator : the QR segment and code members the payment providers call, encoding with QRCoder.
using QRCoder;

namespace Net.Codecrete.QrCodeGenerator;

/// <summary>
/// A piece of text to encode.
/// </summary>
public sealed class QrSegment
{
    private QrSegment(string text) => Text = text;

    internal string Text { get; }

    /// <summary>
    /// Returns the segments for the text (the whole text as one segment).
    /// </summary>
    public static List<QrSegment> MakeSegments(string text) => new() { new QrSegment(text ?? throw new ArgumentNullException(nameof(text))) };
}

/// <summary>
/// An encoded QR code.
/// </summary>
public sealed class QrCode
{
    private readonly QRCodeData _data;

    private QrCode(QRCodeData data) => _data = data;

    /// <summary>
    /// Error correction level.
    /// </summary>
    public sealed class Ecc
    {
        private Ecc(QRCodeGenerator.ECCLevel level) => Level = level;

        internal QRCodeGenerator.ECCLevel Level { get; }

        public static readonly Ecc Low = new(QRCodeGenerator.ECCLevel.L);
        public static readonly Ecc Medium = new(QRCodeGenerator.ECCLevel.M);
        public static readonly Ecc Quartile = new(QRCodeGenerator.ECCLevel.Q);
        public static readonly Ecc High = new(QRCodeGenerator.ECCLevel.H);
    }

    /// <summary>
    /// Gets the version (1 to 40) of the code.
    /// </summary>
    public int Version => _data.Version;

    /// <summary>
    /// Encodes the segments with the error correction level, in the smallest version between
    /// <paramref name="minVersion"/> and <paramref name="maxVersion"/> that holds them.
    /// The mask (-1 = automatic) and level boost are left to the encoder.
    /// </summary>
    public static QrCode EncodeSegments(List<QrSegment> segments, Ecc ecl, int minVersion = 1, int maxVersion = 40, int mask = -1, bool boostEcl = true)
    {
        if (minVersion < 1 || minVersion > maxVersion || maxVersion > 40)
            throw new ArgumentOutOfRangeException(nameof(minVersion), "Invalid version range.");

        var text = string.Concat(segments.Select(segment => segment.Text));
        using var generator = new QRCodeGenerator();
        var data = generator.CreateQrCode(text, ecl.Level);
        if (data.Version > maxVersion)
            throw new ArgumentException("The data is too long for the version range.", nameof(segments));
        if (data.Version < minVersion)
            data = generator.CreateQrCode(text, ecl.Level, requestedVersion: minVersion);

        return new QrCode(data);
    }

    /// <summary>
    /// Returns the code as an SVG document, with a quiet zone of <paramref name="border"/> modules (0 or 4).
    /// </summary>
    public string ToSvgString(int border)
    {
        if (border != 0 && border != 4)
            throw new ArgumentOutOfRangeException(nameof(border), "Only borders of 0 or 4 modules are supported.");

        return new SvgQRCode(_data).GetGraphic(1, "#000000", "#FFFFFF", drawQuietZones: border == 4);
    }
}
