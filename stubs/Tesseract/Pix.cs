// Stands in for the Tesseract .NET wrapper package: a leptonica PIX read through the native
// library (pixReadMem / pixDestroy).
namespace Tesseract;

/// <summary>A leptonica image.</summary>
public sealed class Pix : IDisposable
{
    private IntPtr _handle;

    private Pix(IntPtr handle) => _handle = handle;

    internal IntPtr Handle => _handle;

    /// <summary>Decodes an image file held in memory (any format leptonica reads, e.g. BMP).</summary>
    public static Pix LoadFromMemory(byte[] bytes)
    {
        var handle = NativeMethods.pixReadMem(bytes, (UIntPtr)bytes.Length);
        if (handle == IntPtr.Zero)
            throw new IOException("Leptonica could not read the image from memory.");
        return new Pix(handle);
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
            NativeMethods.pixDestroy(ref _handle);
    }
}
