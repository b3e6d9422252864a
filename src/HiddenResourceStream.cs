using System.IO;

/// <summary>
/// The step StringTable and ResourceArrays run their hidden resource stream through; it hands the
/// stream on unchanged.
/// </summary>
internal static class HiddenResourceStream
{
    public static Stream Prepare(Stream stream) => stream;
}
