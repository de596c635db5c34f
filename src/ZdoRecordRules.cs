/*
 * Reads a ZDO data package as ZDOMan.RPC_ZDOData reads it (a record count, then per record the
 * ZDOID as a 64-bit user and 32-bit id, the 64-bit owner and the rest of the record as a byte array
 * behind its 32-bit length) and drops the records a caller
 * rejects. The same array comes back when nothing is dropped, so callers can tell by reference.
 * A package too short for its count throws, and callers then refuse the whole package.
 */
using System;
using System.IO;
using System.Linq;

namespace CyriBex.Inventory
{
    public static class ZdoRecordRules
    {
        public const int HeadSize = 8 + 4 + 8 + 4;

        public static byte[] Filter(byte[] data, Func<long, uint, bool> drop)
        {
            if (data == null || data.Length == 0) return data;
            using (var reader = new BinaryReader(new MemoryStream(data)))
            using (var kept = new MemoryStream())
            using (var writer = new BinaryWriter(kept))
            {
                int count = reader.ReadInt32(), left = 0;
                if (count < 0 || (long)count * HeadSize > data.Length - 4) throw new InvalidDataException("ZDO data count " + count);
                writer.Write(0);
                for (int i = 0; i < count; i++)
                {
                    byte[] head = reader.ReadBytes(HeadSize);
                    int length = head.Length == HeadSize ? BitConverter.ToInt32(head, HeadSize - 4) : -1;
                    if (length < 0 || length > data.Length) throw new InvalidDataException("ZDO record length " + length);
                    byte[] record = head.Concat(reader.ReadBytes(length)).ToArray();
                    if (record.Length != HeadSize + length) throw new EndOfStreamException();
                    if (drop(BitConverter.ToInt64(record, 0), BitConverter.ToUInt32(record, 8))) continue;
                    writer.Write(record);
                    left++;
                }
                if (left == count) return data;
                // Anything after the records is kept as it was.
                writer.Write(reader.ReadBytes(data.Length - (int)reader.BaseStream.Position));
                writer.Seek(0, SeekOrigin.Begin);
                writer.Write(left);
                writer.Flush();
                return kept.ToArray();
            }
        }
    }
}
