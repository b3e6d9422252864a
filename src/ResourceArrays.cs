using System.Collections.Generic;
using System.IO;
using System.Reflection;

/// <summary>
/// Reads the hidden resource arrays the same way StringTable reads its hidden strings: a manifest
/// resource, named through StringTable's key, run through HiddenResourceStream.Prepare and read as
/// 32-bit integers.
/// </summary>
internal static class ResourceArrays
{
    static readonly List<int> values = Load();

    static List<int> Load()
    {
        Stream stream = HiddenResourceStream.Prepare(Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.XorCharacters(1)));
        var result = new List<int>();
        using (BinaryReader binaryReader = new BinaryReader(stream))
        {
            while (stream.Position < stream.Length)
            {
                result.Add(binaryReader.ReadInt32());
            }
        }
        return result;
    }

    public static int GetInt32(int index) => values[index];
}
