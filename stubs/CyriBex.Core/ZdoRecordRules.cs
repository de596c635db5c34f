// Stands in for the core plug-in's ZDO record filter: a ZDO data package is a run of records,
// each the object's id (user long, id uint), a length and that many bytes; Filter drops the
// records a module holds back and gives the same array back when it drops none.
using System;
using System.IO;

namespace CyriBex.Core
{
    public static class ZdoRecordRules
    {
        public static byte[] Filter(byte[] data, Func<long, uint, bool> drop)
        {
            if (data == null || drop == null) return data;
            var kept = new MemoryStream();
            bool dropped = false;
            using (var reader = new BinaryReader(new MemoryStream(data)))
            using (var writer = new BinaryWriter(kept))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    long user = reader.ReadInt64();
                    uint id = reader.ReadUInt32();
                    int length = reader.ReadInt32();
                    var body = reader.ReadBytes(length);
                    if (body.Length != length) throw new InvalidDataException("ZDO record cut short");
                    if (drop(user, id)) { dropped = true; continue; }
                    writer.Write(user); writer.Write(id); writer.Write(length); writer.Write(body);
                }
                writer.Flush();
                return dropped ? kept.ToArray() : data;
            }
        }
    }
}
