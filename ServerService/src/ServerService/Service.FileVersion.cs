using System;
using System.Collections.Immutable;
using System.Reflection.PortableExecutable;
using System.Text;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Reads the FileVersion string of the first string table of a PE image's version resource.
        /// </summary>
        /// <param name="buffer">PE image bytes.</param>
        /// <returns>The FileVersion string, null when the image has none.</returns>
        private static string PeFileVersionGet(byte[] buffer)
        {
            using var reader = new PEReader(ImmutableArray.Create(buffer));
            var headers = reader.PEHeaders;
            var directory = headers.PEHeader?.ResourceTableDirectory ?? default;
            if (directory.Size == 0 || !headers.TryGetDirectoryOffset(directory, out int root))
                return null;

            // type RT_VERSION (16), then the first name and the first language
            int entry = PeResourceEntryGet(buffer, root, root, 16);
            if (entry < 0 || (entry = PeResourceEntryGet(buffer, root, entry, null)) < 0 || (entry = PeResourceEntryGet(buffer, root, entry, null)) < 0)
                return null;

            int rva = BitConverter.ToInt32(buffer, entry);
            int size = BitConverter.ToInt32(buffer, entry + 4);
            int start = -1;
            foreach (var section in headers.SectionHeaders)
            {
                if (rva >= section.VirtualAddress && rva < section.VirtualAddress + Math.Max(section.VirtualSize, section.SizeOfRawData))
                {
                    start = rva - section.VirtualAddress + section.PointerToRawData;
                    break;
                }
            }
            if (start < 0 || start + size > buffer.Length)
                return null;

            var blob = new ReadOnlySpan<byte>(buffer, start, size);
            var key = Encoding.Unicode.GetBytes("FileVersion\0");
            int index = blob.IndexOf(key);
            if (index < 0)
                return null;

            // the value follows the key, aligned to 32 bits, and ends with a null character
            int value = (index + key.Length + 3) & ~3;
            int end = value;
            while (end + 1 < blob.Length && (blob[end] != 0 || blob[end + 1] != 0))
                end += 2;
            return Encoding.Unicode.GetString(blob.Slice(value, end - value)).Trim();
        }

        /// <summary>
        /// Finds an entry of a resource directory: by id, or the first entry when <paramref name="id"/> is null.
        /// </summary>
        /// <returns>Offset of the sub-directory or data entry the entry points at, -1 when there is none.</returns>
        private static int PeResourceEntryGet(byte[] buffer, int root, int directory, int? id)
        {
            int count = BitConverter.ToUInt16(buffer, directory + 12) + BitConverter.ToUInt16(buffer, directory + 14);
            for (int i = 0; i < count; i++)
            {
                int entry = directory + 16 + i * 8;
                uint name = BitConverter.ToUInt32(buffer, entry);
                if (id != null && name != id.Value)
                    continue;
                uint offset = BitConverter.ToUInt32(buffer, entry + 4);
                return root + (int)(offset & 0x7FFFFFFF);
            }
            return -1;
        }
    }
}
