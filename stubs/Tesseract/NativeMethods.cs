// Stands in for the Tesseract .NET wrapper package: P/Invoke declarations for the native
// libtesseract 5 C API (capi.h) and leptonica, which do the actual work.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Tesseract;

internal static class NativeMethods
{
    private const string TesseractLibrary = "libtesseract.so.5";
    private const string LeptonicaLibrary = "liblept.so.5";

    /// <summary>
    /// On Windows the libraries carry other names; the first one that loads is used.
    /// </summary>
#pragma warning disable CA2255 // registered once, before any native call
    [ModuleInitializer]
    internal static void RegisterResolver()
        => NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, Resolve);
#pragma warning restore CA2255

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!OperatingSystem.IsWindows())
            return IntPtr.Zero;

        string[] candidates = name == TesseractLibrary
            ? ["tesseract53", "tesseract50", "libtesseract-5"]
            : ["leptonica-1.82.0", "leptonica", "libleptonica-6"];
        foreach (var candidate in candidates)
        {
            if (NativeLibrary.TryLoad(candidate, assembly, searchPath, out var handle))
                return handle;
        }

        return IntPtr.Zero;
    }

    [DllImport(TesseractLibrary)]
    public static extern IntPtr TessBaseAPICreate();

    [DllImport(TesseractLibrary)]
    public static extern void TessBaseAPIDelete(IntPtr handle);

    [DllImport(TesseractLibrary)]
    public static extern int TessBaseAPIInit4(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string datapath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string language,
        int mode,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] configs,
        int configsSize,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] varsVec,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] varsValues,
        UIntPtr varsVecSize,
        int setOnlyNonDebugParams);

    [DllImport(TesseractLibrary)]
    public static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);

    [DllImport(TesseractLibrary)]
    public static extern int TessBaseAPISetVariable(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(TesseractLibrary)]
    public static extern void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);

    [DllImport(TesseractLibrary)]
    public static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);

    [DllImport(TesseractLibrary)]
    public static extern IntPtr TessBaseAPIGetIterator(IntPtr handle);

    [DllImport(TesseractLibrary)]
    public static extern void TessBaseAPIClear(IntPtr handle);

    [DllImport(TesseractLibrary)]
    public static extern void TessDeleteText(IntPtr text);

    [DllImport(TesseractLibrary)]
    public static extern void TessResultIteratorDelete(IntPtr handle);

    [DllImport(TesseractLibrary)]
    public static extern IntPtr TessResultIteratorGetPageIterator(IntPtr handle);

    [DllImport(TesseractLibrary)]
    public static extern int TessResultIteratorNext(IntPtr handle, int level);

    [DllImport(TesseractLibrary)]
    public static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr handle, int level);

    [DllImport(TesseractLibrary)]
    public static extern float TessResultIteratorConfidence(IntPtr handle, int level);

    [DllImport(TesseractLibrary)]
    public static extern void TessPageIteratorBegin(IntPtr handle);

    [DllImport(TesseractLibrary)]
    public static extern int TessPageIteratorIsAtFinalElement(IntPtr handle, int level, int element);

    [DllImport(TesseractLibrary)]
    public static extern int TessPageIteratorBoundingBox(
        IntPtr handle, int level, out int left, out int top, out int right, out int bottom);

    [DllImport(LeptonicaLibrary)]
    public static extern IntPtr pixReadMem(byte[] data, UIntPtr size);

    [DllImport(LeptonicaLibrary)]
    public static extern void pixDestroy(ref IntPtr pix);
}
