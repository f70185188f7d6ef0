/*
 * Two pixel layouts: 32-bit blue-green-red-alpha and 8-bit grayscale.
 */
namespace Doslovno.Ocr.Imaging;

public enum PixelFormatKind
{
    Bgra32,
    Gray8
}
