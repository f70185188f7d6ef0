using Doslovno.Core.Geometry;

namespace Doslovno.Ocr.Barcodes;

/// <summary>
/// One code found on the picture: what it says and where.
/// </summary>
/// <param name="Text">The decoded payload.</param>
/// <param name="Format">ZXing’s format name as-is (<c>"QR_CODE"</c>, <c>"EAN_13"</c>, …) — so a
/// reader can tell a QR from a linear barcode.</param>
/// <param name="Bounds">The code’s own rectangle (the span of ZXing’s reported points),
/// in image coordinates.</param>
public sealed record DetectedBarcode(string Text, string Format, PixelRect Bounds)
{
    /// <summary>
    /// Whether it is a two-dimensional QR code rather than a one-dimensional (linear) barcode.
    /// </summary>
    public bool IsQrCode => Format is "QR_CODE" or "MICRO_QR_CODE";

    /// <summary>
    /// Only the payload length is shown, not the text.
    /// </summary>
    public override string ToString() => $"{Format} {Bounds} ({Text.Length} симв.)";
}
