/*
 * Three layout choices, from automatic detection down to a single text line.
 */
namespace Doslovno.Ocr.Engines;

public enum TesseractLayoutMode
{
    Auto,
    SingleBlock,
    SingleLine
}
