/*
 * Loads a table of strings from an embedded resource and returns each string by its byte offset in
 * that resource. The nested loader reads the whole stream once in its constructor, which runs from
 * the static constructor, and GetString looks entries up by offset.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    delegate string StringDecoder(int key);

    sealed class StringResourceLoader
    {
        static readonly StringDecoder decode;
        public static readonly StringResourceLoader Instance;

        static StringResourceLoader()
        {
            decode = new StringDecoder(XorCharacters);
            Instance = new StringResourceLoader();
        }

        Dictionary<int, string> strings;

        StringResourceLoader()
        {
            // The manifest resource name comes from decode(0), and the stream returned by
            // HiddenResourceStream.Prepare is read up to its Length.
            Stream stream = HiddenResourceStream.Prepare(Assembly.GetExecutingAssembly().GetManifestResourceStream(decode(0)));
            long num = stream.Length;
            this.strings = new Dictionary<int, string>();
            using (BinaryReader binaryReader = new BinaryReader(stream))
            {
                while (stream.Position < num)
                {
                    // The key is the stream position before each length-prefixed ReadString. For
                    // example, a 5-byte string with a 1-byte prefix at offset 0 makes the next key
                    // 6.
                    this.strings.Add((int)stream.Position, binaryReader.ReadString());
                }
            }
        }

        public string Lookup(int offset)
        {
            // Throws KeyNotFoundException for any offset that is not the start of a string.
            return this.strings[offset];
        }
    }

    public static string GetString(int offset) => StringResourceLoader.Instance.Lookup(offset);

    /// <summary>
    /// XORs each character of a literal with (112 ^ key), walking from the last index down to 0.
    /// </summary>
    public static string XorCharacters(int key)
    {
        char[] array = "".ToCharArray();
        int num = array.Length;
        while ((num -= 1) >= 0)
        {
            array[num] ^= unchecked((char)(112 ^ key));
        }
        return new string(array);
    }
}
