using System;
using System.Collections.Generic;
using System.IO;

// Reads one stream from the root storage of an OLE compound file, the container of .rvt, .rfa,
// .rte and .rft files. Loaded by the scripts with Add-Type, so it keeps to C# 5.
public static class RevitMetadata
{
    public static byte[] ReadStream(string path, string name)
    {
        using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            byte[] header = Read(file, 0, 512);
            if (BitConverter.ToUInt64(header, 0) != 0xE11AB1A1E011CFD0) throw new InvalidDataException(path + " is not a Revit file.");
            int size = 1 << BitConverter.ToUInt16(header, 0x1E);
            int fatCount = BitConverter.ToInt32(header, 0x2C);
            Func<int, byte[]> sector = s => Read(file, (s + 1L) * size, size);

            // The header lists the first 109 FAT sectors; larger files chain DIFAT sectors, each
            // ending with the number of the next.
            List<int> fatSectors = new List<int>(Ints(header, 0x4C, 109));
            for (int next = BitConverter.ToInt32(header, 0x44); next >= 0 && fatSectors.Count < fatCount; next = fatSectors[fatSectors.Count - 1], fatSectors.RemoveAt(fatSectors.Count - 1))
                fatSectors.AddRange(Ints(sector(next), 0, size / 4));
            int[] fat = new int[fatCount * size / 4];
            for (int i = 0; i < fatCount; i++) Buffer.BlockCopy(sector(fatSectors[i]), 0, fat, i * size, size);

            byte[] directory = Chain(fat, BitConverter.ToInt32(header, 0x30), sector);
            // The root's children form a tree through each entry's left and right siblings.
            Stack<int> entries = new Stack<int>();
            entries.Push(BitConverter.ToInt32(directory, 0x4C));
            while (entries.Count > 0)
            {
                int entry = entries.Pop() * 128;
                if (entry < 0 || entry >= directory.Length) continue;
                if (BitConverter.ToUInt16(directory, entry + 0x40) == name.Length * 2 + 2 && System.Text.Encoding.Unicode.GetString(directory, entry, name.Length * 2) == name)
                {
                    int start = BitConverter.ToInt32(directory, entry + 0x74);
                    int length = BitConverter.ToInt32(directory, entry + 0x78);
                    if (length >= BitConverter.ToInt32(header, 0x38)) return Slice(Chain(fat, start, sector), 0, length);
                    // Smaller streams sit in the mini stream, which the root entry holds, in mini
                    // sectors chained through the mini FAT.
                    byte[] mini = Chain(fat, BitConverter.ToInt32(directory, 0x74), sector);
                    byte[] miniFat = Chain(fat, BitConverter.ToInt32(header, 0x3C), sector);
                    int miniSize = 1 << BitConverter.ToUInt16(header, 0x20);
                    return Slice(Chain(Ints(miniFat, 0, miniFat.Length / 4), start, s => Slice(mini, s * miniSize, miniSize)), 0, length);
                }
                entries.Push(BitConverter.ToInt32(directory, entry + 0x44));
                entries.Push(BitConverter.ToInt32(directory, entry + 0x48));
            }
            throw new InvalidDataException(path + " has no " + name + " stream.");
        }
    }

    private static byte[] Chain(int[] table, int start, Func<int, byte[]> sector)
    {
        MemoryStream data = new MemoryStream();
        // Counting the sectors stops a chain that loops in a damaged file.
        for (int s = start, n = 0; s >= 0 && n < table.Length; s = table[s], n++)
        {
            byte[] part = sector(s);
            data.Write(part, 0, part.Length);
        }
        return data.ToArray();
    }

    private static byte[] Read(FileStream file, long offset, int count)
    {
        byte[] data = new byte[count];
        file.Position = offset;
        file.Read(data, 0, count);
        return data;
    }

    private static byte[] Slice(byte[] data, int offset, int count)
    {
        byte[] part = new byte[count];
        Array.Copy(data, offset, part, 0, count);
        return part;
    }

    private static int[] Ints(byte[] data, int offset, int count)
    {
        int[] values = new int[count];
        Buffer.BlockCopy(data, offset, values, 0, count * 4);
        return values;
    }
}
