using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CaldeVio.Core
{
    /// <summary>
    /// One entry of Steam's binary KeyValues format, as in the stats schema files. A missing
    /// child reads as an empty entry, so lookups can be chained without checks.
    /// </summary>
    internal sealed class KeyValue
    {
        private static readonly KeyValue Missing = new KeyValue("");

        public readonly string Name;
        public object Value;
        public readonly List<KeyValue> Children = new List<KeyValue>();

        private KeyValue(string name) { Name = name; }

        public KeyValue this[string name]
        {
            get
            {
                foreach (var c in Children)
                    if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
                return Missing;
            }
        }

        public string AsString(string def)
        {
            return Value == null ? def : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers of any width, and strings holding a whole number, as schemas store both.
        /// </summary>
        public int AsInt(int def)
        {
            if (Value is string s) return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;
            return Value == null ? def : Convert.ToInt32(Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a whole file; its top-level entries are the children of the returned one.
        /// </summary>
        public static KeyValue Load(string path)
        {
            var root = new KeyValue("");
            using (var r = new BinaryReader(File.OpenRead(path))) root.ReadChildren(r);
            return root;
        }

        private void ReadChildren(BinaryReader r)
        {
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                byte type = r.ReadByte();
                if (type == 8) return;
                var kv = new KeyValue(ReadString(r, Encoding.UTF8, 1));
                switch (type)
                {
                    case 0: kv.ReadChildren(r); break;
                    case 1: kv.Value = ReadString(r, Encoding.UTF8, 1); break;
                    case 2: case 4: case 6: kv.Value = r.ReadInt32(); break;
                    case 3: kv.Value = r.ReadSingle(); break;
                    case 5: kv.Value = ReadString(r, Encoding.Unicode, 2); break;
                    case 7: kv.Value = r.ReadUInt64(); break;
                    case 10: kv.Value = r.ReadInt64(); break;
                    default: throw new InvalidDataException("Tipo desconhecido " + type + " em " + kv.Name);
                }
                Children.Add(kv);
            }
        }

        /// <summary>
        /// A string ended by a zero of the encoding's unit width.
        /// </summary>
        private static string ReadString(BinaryReader r, Encoding enc, int unit)
        {
            var bytes = new List<byte>();
            while (true)
            {
                byte[] u = r.ReadBytes(unit);
                if (u.Length < unit) throw new EndOfStreamException();
                if (Array.TrueForAll(u, b => b == 0)) return enc.GetString(bytes.ToArray());
                bytes.AddRange(u);
            }
        }
    }
}
