// Stand-in for Unity's Hash128 (the engine is not available here).
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    // 16 bytes; the string form is the bytes in order as 32 lower-case hex digits.
    [Serializable]
    [JsonObject(MemberSerialization.Fields)]
    public struct Hash128 : IComparable, IComparable<Hash128>, IEquatable<Hash128>
    {
        private ulong u64_0;
        private ulong u64_1;

        public Hash128(ulong u64_0, ulong u64_1)
        {
            this.u64_0 = u64_0;
            this.u64_1 = u64_1;
        }

        public bool isValid => u64_0 != 0 || u64_1 != 0;

        // Reads up to 32 hex digits; missing or bad digits count as zero.
        public static Hash128 Parse(string hashString)
        {
            byte[] bytes = new byte[16];
            hashString = hashString ?? "";
            for (int i = 0; i < 32 && i < hashString.Length; i++)
            {
                int nibble = Uri.IsHexDigit(hashString[i]) ? Uri.FromHex(hashString[i]) : 0;
                bytes[i / 2] |= (byte)(i % 2 == 0 ? nibble << 4 : nibble);
            }
            return new Hash128(BitConverter.ToUInt64(bytes, 0), BitConverter.ToUInt64(bytes, 8));
        }

        public override string ToString()
        {
            var s = new StringBuilder(32);
            foreach (byte b in BitConverter.GetBytes(u64_0))
            {
                s.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            foreach (byte b in BitConverter.GetBytes(u64_1))
            {
                s.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return s.ToString();
        }

        public int CompareTo(Hash128 rhs)
        {
            if (u64_0 != rhs.u64_0)
            {
                return u64_0 < rhs.u64_0 ? -1 : 1;
            }
            return u64_1 == rhs.u64_1 ? 0 : u64_1 < rhs.u64_1 ? -1 : 1;
        }

        public int CompareTo(object obj) => obj is Hash128 h ? CompareTo(h) : 1;

        public static bool operator ==(Hash128 a, Hash128 b) => a.u64_0 == b.u64_0 && a.u64_1 == b.u64_1;
        public static bool operator !=(Hash128 a, Hash128 b) => !(a == b);
        public static bool operator <(Hash128 a, Hash128 b) => a.CompareTo(b) < 0;
        public static bool operator >(Hash128 a, Hash128 b) => a.CompareTo(b) > 0;

        public override bool Equals(object obj) => obj is Hash128 h && this == h;
        public bool Equals(Hash128 obj) => this == obj;
        public override int GetHashCode() => u64_0.GetHashCode() ^ u64_1.GetHashCode();
    }
}
