/*
 * Combinable language flags, where RussianAndEnglish is 3, and a three-state recognizer
 * availability.
 */
namespace Doslovno.Ocr;

[Flags]
public enum RecognitionLanguages
{
    None = 0,
    Russian = 1 << 0,
    English = 1 << 1,
    RussianAndEnglish = Russian | English
}

public enum RecognizerAvailability
{
    Unknown,
    Available,
    Unavailable
}
