// Stands in for the Tesseract .NET wrapper package: the enums it passes to the native
// libtesseract C API, numbered as capi.h numbers them.
namespace Tesseract;

/// <summary>TessOcrEngineMode.</summary>
public enum EngineMode
{
    Default = 3,
}

/// <summary>TessPageSegMode.</summary>
public enum PageSegMode
{
    Auto = 3,
    SingleBlock = 6,
    SingleLine = 7,
}

/// <summary>TessPageIteratorLevel.</summary>
public enum PageIteratorLevel
{
    TextLine = 2,
    Word = 3,
}
