// Stands in for the Tesseract .NET wrapper package: the engine over the native libtesseract
// C API (TessBaseAPI*).
namespace Tesseract;

/// <summary>One TessBaseAPI instance, initialised with a data path and languages.</summary>
public sealed class TesseractEngine : IDisposable
{
    private IntPtr _handle;
    private PageSegMode _pageSegMode;

    public TesseractEngine(
        string datapath,
        string language,
        EngineMode engineMode,
        IEnumerable<string> configFiles,
        IDictionary<string, object> initialOptions,
        bool setOnlyNonDebugVariables)
    {
        var configs = configFiles.ToArray();
        var names = initialOptions.Keys.ToArray();
        var values = names.Select(name => Convert.ToString(initialOptions[name], System.Globalization.CultureInfo.InvariantCulture) ?? "").ToArray();

        _handle = NativeMethods.TessBaseAPICreate();
        var status = NativeMethods.TessBaseAPIInit4(
            _handle, datapath, language, (int)engineMode,
            configs, configs.Length, names, values, (UIntPtr)names.Length,
            setOnlyNonDebugVariables ? 1 : 0);
        if (status != 0)
        {
            Dispose();
            throw new InvalidOperationException(
                $"Tesseract could not be initialised with '{language}' from '{datapath}' (code {status}).");
        }

        DefaultPageSegMode = PageSegMode.Auto;
    }

    /// <summary>The page segmentation mode every following <see cref="Process"/> uses.</summary>
    public PageSegMode DefaultPageSegMode
    {
        get => _pageSegMode;
        set
        {
            NativeMethods.TessBaseAPISetPageSegMode(Handle, (int)value);
            _pageSegMode = value;
        }
    }

    public bool SetVariable(string name, string value)
        => NativeMethods.TessBaseAPISetVariable(Handle, name, value) != 0;

    /// <summary>Hands the image over; recognition runs when the page's iterator is asked for.</summary>
    public Page Process(Pix image)
    {
        NativeMethods.TessBaseAPISetImage2(Handle, image.Handle);
        return new Page(this);
    }

    internal IntPtr Handle
    {
        get
        {
            ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
            return _handle;
        }
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero)
            return;
        NativeMethods.TessBaseAPIDelete(_handle);
        _handle = IntPtr.Zero;
    }
}
