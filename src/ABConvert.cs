using System;
using System.Collections.Generic;

namespace Dal
{
    public static class ABConvert
    {
        private static readonly ulong XOR;
        private static readonly ulong ADD;

        private static readonly Dictionary<char, ushort> BaseChar;
        private static readonly ushort[] Displacements;

        public static string BVTable { get { return _BVTable; } }
        private static readonly string _BVTable;

        public static string ToAVString(string bv)
        {
            return string.Format("av{0}", ToAVNumber(bv));
        }

        /// <summary>
        /// Each of the ten code digits is read at position Displacements[i] of bv and weighted by
        /// 58^i; bv must therefore be at least as long as the largest displacement plus one.
        /// </summary>
        public static ulong ToAVNumber(string bv)
        {
            ulong avnum = 0;

            for (ushort i = 0; i < 10; i++)
                avnum += BaseChar[bv[Displacements[i]]] * Exponentiation(58, i);

            // Undoes ToBVString: subtracting ADD and applying XOR reverses (av ^ XOR) + ADD, with
            // ulong arithmetic wrapping on both sides.
            ulong result = (avnum - ADD) ^ XOR;
            return result;
        }

        public static string ToBVString(string av)
        {
            return ToBVString(ulong.Parse(av));
        }

        public static string ToBVString(ulong av)
        {
            char[] bv = new char[10];

            av = (av ^ XOR) + ADD;

            for (ushort i = 0; i < 10; i++)
                bv[Displacements[i] - 2] = BVTable[Convert.ToInt32(av / Exponentiation(58, i) % 58)];

            string result = string.Format("BV{0}", new string(bv));
            return result;
        }

        private static ulong Exponentiation(ulong n, ulong p)
        {
            ulong result = 1;

            for (uint i = 0; i < p; i++)
                result *= n;

            return result;
        }

    }
}
