namespace Doslovno.Ocr.Imaging;

/// <summary>
/// Неизменяемый растр изображения: ширина, высота и плоский массив пикселей.
/// <para>
/// Формат хранения задаётся <see cref="PixelFormatKind"/>: 4 байта на пиксель (B, G, R, A)
/// для источника и 1 байт (яркость) для результата предобработки. Конструктор хранит
/// переданный массив без копирования.
/// </para>
/// </summary>
public sealed class PixelBuffer
{
    /// <summary>
    /// This is the caller's array, stored as given, so later writes to that array show through this
    /// buffer.
    /// </summary>
    private readonly byte[] _pixels;

    /// <summary>Создаёт растр из массива пикселей.</summary>
    /// <param name="width">Ширина изображения в пикселях; один и больше.</param>
    /// <param name="height">Высота изображения в строках; один и больше.</param>
    /// <param name="format">Формат хранения пикселей.</param>
    /// <param name="pixels">Массив пикселей длиной <c>width × height × BytesPerPixel(format)</c>.</param>
    public PixelBuffer(int width, int height, PixelFormatKind format, byte[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ArgumentNullException.ThrowIfNull(pixels);

        int bytesPerPixel = BytesPerPixelOf(format);
        // The product is computed in long so that large sizes cannot overflow int and slip past
        // the length check.
        long expectedLength = (long)width * height * bytesPerPixel;

        if (pixels.Length != expectedLength)
        {
            throw new ArgumentException(
                $"Размер массива {pixels.Length} не совпадает с {width}×{height}×{bytesPerPixel} = {expectedLength}.",
                nameof(pixels));
        }

        Width = width;
        Height = height;
        Format = format;
        _pixels = pixels;
    }

    /// <summary>Ширина изображения в пикселях.</summary>
    public int Width { get; }

    /// <summary>Высота изображения в строках.</summary>
    public int Height { get; }

    /// <summary>Формат хранения пикселей в массиве <see cref="Pixels"/>.</summary>
    public PixelFormatKind Format { get; }

    /// <summary>Размер одного пикселя в байтах: 4 для <see cref="PixelFormatKind.Bgra32"/> и 1 для <see cref="PixelFormatKind.Gray8"/>.</summary>
    public int BytesPerPixel => BytesPerPixelOf(Format);

    /// <summary>Смещение между двумя соседними строками в байтах (stride).</summary>
    public int Stride => Width * BytesPerPixel;

    /// <summary>Байты пикселей в формате <see cref="Format"/>, без выравнивания (stride = <see cref="Width"/> × <see cref="BytesPerPixel"/>).</summary>
    public ReadOnlySpan<byte> Pixels => _pixels;

    /// <summary>Создаёт пустой растр заданного размера и формата.</summary>
    public static PixelBuffer Allocate(int width, int height, PixelFormatKind format)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        int bytesPerPixel = BytesPerPixelOf(format);
        byte[] pixels = new byte[(long)width * height * bytesPerPixel];
        return new PixelBuffer(width, height, format, pixels);
    }

    /// <summary>Яркость пикселя по формуле ITU-R BT.601: Y = 0,299·R + 0,587·G + 0,114·B.</summary>
    /// <param name="x">Смещение пикселя слева.</param>
    /// <param name="y">Смещение пикселя сверху.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="x"/> или <paramref name="y"/> вне изображения.</exception>
    public byte GetLuminance(int x, int y)
    {
        int offset = OffsetOf(x, y);

        if (Format == PixelFormatKind.Gray8)
        {
            return _pixels[offset];
        }

        byte b = _pixels[offset];
        byte g = _pixels[offset + 1];
        byte r = _pixels[offset + 2];
        // Integer BT.601 weights truncate toward zero. White (255, 255, 255) gives 255000/1000 =
        // 255, so the result stays within a byte.
        return (byte)((299 * r + 587 * g + 114 * b) / 1000);
    }

    /// <summary>Яркость самого светлого канала пикселя: R, G или B для <see cref="PixelFormatKind.Bgra32"/>, сам пиксель для <see cref="PixelFormatKind.Gray8"/>.</summary>
    public byte GetMaxChannel(int x, int y)
    {
        int offset = OffsetOf(x, y);

        if (Format == PixelFormatKind.Gray8)
        {
            return _pixels[offset];
        }

        byte b = _pixels[offset];
        byte g = _pixels[offset + 1];
        byte r = _pixels[offset + 2];
        return Math.Max(r, Math.Max(g, b));
    }

    /// <summary>Разброс каналов пикселя: разность максимального и минимального канала; 0 для <see cref="PixelFormatKind.Gray8"/>.</summary>
    public byte GetChannelSpread(int x, int y)
    {
        // A Gray8 pixel has no separate channels, so spread is 0. Coordinates are not checked in
        // this case.
        if (Format == PixelFormatKind.Gray8)
        {
            return 0;
        }

        int offset = OffsetOf(x, y);
        byte b = _pixels[offset];
        byte g = _pixels[offset + 1];
        byte r = _pixels[offset + 2];
        return (byte)(Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)));
    }

    /// <summary>Байт по смещению в массиве пикселей.</summary>
    public byte GetByte(int index) => _pixels[index];

    /// <summary>Возвращает копию пиксельного массива — для вызывающего кода, которому нужна возможность записи.</summary>
    public byte[] ToArray() => (byte[])_pixels.Clone();

    /// <summary>Сравнение с другим растром по содержимому пиксельного массива.</summary>
    public bool ContentEquals(PixelBuffer other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return Width == other.Width
               && Height == other.Height
               && Format == other.Format
               && _pixels.AsSpan().SequenceEqual(other._pixels);
    }

    /// <summary>
    /// This exposes the stored array itself, not a copy, for code inside this assembly.
    /// </summary>
    internal byte[] RawArray => _pixels;

    private int OffsetOf(int x, int y)
    {
        // The unsigned cast also rejects negative coordinates in one comparison.
        if ((uint)x >= (uint)Width)
        {
            throw new ArgumentOutOfRangeException(nameof(x), x, $"Ширина {Width}.");
        }

        if ((uint)y >= (uint)Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y), y, $"Высота {Height}.");
        }

        // The offset is in bytes: for Bgra32, pixel (2, 1) in a 10-wide image is at 1·40 + 2·4 =
        // 48.
        return (y * Stride) + (x * BytesPerPixel);
    }

    private static int BytesPerPixelOf(PixelFormatKind format) => format switch
    {
        PixelFormatKind.Bgra32 => 4,
        PixelFormatKind.Gray8 => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Неизвестный формат пикселей."),
    };

    /// <inheritdoc />
    public override string ToString() => $"{Width}×{Height} {Format}";
}
