// Stands in for the Tesseract .NET wrapper package: one processed image and its results,
// read through the native libtesseract C API (TessBaseAPIRecognize / TessResultIterator*).
using System.Runtime.InteropServices;

namespace Tesseract;

/// <summary>The image the engine was last given; recognised on first use.</summary>
public sealed class Page : IDisposable
{
    private readonly TesseractEngine _engine;
    private bool _disposed;

    internal Page(TesseractEngine engine) => _engine = engine;

    /// <summary>Recognises the page and walks its results.</summary>
    public ResultIterator GetIterator()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (NativeMethods.TessBaseAPIRecognize(_engine.Handle, IntPtr.Zero) != 0)
            throw new InvalidOperationException("Tesseract failed to recognise the image.");
        return new ResultIterator(NativeMethods.TessBaseAPIGetIterator(_engine.Handle));
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        NativeMethods.TessBaseAPIClear(_engine.Handle);
    }
}

/// <summary>A word or line box: left/top corner and size, in image pixels.</summary>
public readonly record struct Rect(int X1, int Y1, int Width, int Height);

/// <summary>Walks blocks, lines and words of a recognised page.</summary>
/// <remarks>A page with no results has no native iterator; it then reads as empty.</remarks>
public sealed class ResultIterator : IDisposable
{
    private IntPtr _handle;

    internal ResultIterator(IntPtr handle) => _handle = handle;

    private IntPtr PageIterator => NativeMethods.TessResultIteratorGetPageIterator(_handle);

    public void Begin()
    {
        if (_handle != IntPtr.Zero)
            NativeMethods.TessPageIteratorBegin(PageIterator);
    }

    public string? GetText(PageIteratorLevel level)
    {
        if (_handle == IntPtr.Zero)
            return null;
        var text = NativeMethods.TessResultIteratorGetUTF8Text(_handle, (int)level);
        if (text == IntPtr.Zero)
            return null;
        try
        {
            return Marshal.PtrToStringUTF8(text);
        }
        finally
        {
            NativeMethods.TessDeleteText(text);
        }
    }

    /// <summary>Confidence in 0–100.</summary>
    public float GetConfidence(PageIteratorLevel level)
        => _handle == IntPtr.Zero ? 0f : NativeMethods.TessResultIteratorConfidence(_handle, (int)level);

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        if (_handle != IntPtr.Zero &&
            NativeMethods.TessPageIteratorBoundingBox(
                PageIterator, (int)level, out var left, out var top, out var right, out var bottom) != 0)
        {
            bounds = new Rect(left, top, right - left, bottom - top);
            return true;
        }

        bounds = default;
        return false;
    }

    /// <summary>Moves to the next element of <paramref name="level"/>; false at the end of the page.</summary>
    public bool Next(PageIteratorLevel level)
        => _handle != IntPtr.Zero && NativeMethods.TessResultIteratorNext(_handle, (int)level) != 0;

    /// <summary>
    /// Moves to the next <paramref name="element"/> inside the current <paramref name="level"/>;
    /// false (without moving) when the current one is the last of it.
    /// </summary>
    public bool Next(PageIteratorLevel level, PageIteratorLevel element)
    {
        if (_handle == IntPtr.Zero ||
            NativeMethods.TessPageIteratorIsAtFinalElement(PageIterator, (int)level, (int)element) != 0)
            return false;
        return Next(element);
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero)
            return;
        NativeMethods.TessResultIteratorDelete(_handle);
        _handle = IntPtr.Zero;
    }
}
