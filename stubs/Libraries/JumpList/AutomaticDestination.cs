// Stand-in for the jump-list reader library (JumpList, JumpList.Automatic), which no registry
// serves: it reads the DestList stream of an automatic jump list (*.automaticDestinations-ms,
// a compound file read through OpenMcdf) into its entries' paths and last-used times.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    public class DestListEntry
    {
        public string Path { get; set; }
        public DateTimeOffset LastModified { get; set; }
    }

    public class AutomaticDestination
    {
        private const int HeaderSize = 32;

        public AutomaticDestination(string sourceFile)
        {
            using var root = RootStorage.OpenRead(sourceFile);
            using var destList = root.OpenStream("DestList");
            var bytes = new byte[destList.Length];
            destList.ReadExactly(bytes);
            DestListEntries = ReadDestList(bytes);
        }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }

        /// <summary>
        /// A 32-byte header (version, entry count, ...), then one record an entry: the last-used
        /// FILETIME at 0x64 and the path's length in UTF-16 characters at 0x70
        /// (version 1) or 0x80 (version 3 and later, which also end each record with 4 more bytes).
        /// </summary>
        private static List<DestListEntry> ReadDestList(byte[] bytes)
        {
            var version = BitConverter.ToInt32(bytes, 0);
            var count = BitConverter.ToInt32(bytes, 4);
            var pathLengthOffset = version >= 3 ? 0x80 : 0x70;
            var trailerSize = version >= 3 ? 4 : 0;
            var entries = new List<DestListEntry>(count);
            var position = HeaderSize;
            for (var i = 0; i < count; i++)
            {
                if (position + pathLengthOffset + 2 > bytes.Length)
                    throw new InvalidDataException("The DestList stream ends inside an entry.");
                int pathLength = BitConverter.ToUInt16(bytes, position + pathLengthOffset);
                entries.Add(new DestListEntry
                {
                    LastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(bytes, position + 0x64)),
                    Path = Encoding.Unicode.GetString(bytes, position + pathLengthOffset + 2, pathLength * 2)
                });
                position += pathLengthOffset + 2 + pathLength * 2 + trailerSize;
            }
            return entries;
        }
    }
}
