/*
 * Converts between a number, shown with an "av" prefix, and a ten-character code with a "BV"
 * prefix, whose characters are base-58 digits from the alphabet table. The static constructor
 * builds the character-to-digit map, the digit-position order and ADD. Encoding XORs the number
 * and then adds ADD, and decoding reverses those two steps.
 */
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

        static ABConvert()
        {
            _BVTable = "fZodR9XQDSUm21yCkr6zBqiveYah8bt4xsWpHnJE7jL5VG3guMTKNPAwcF";
            XOR = 177451812;
            BaseChar = new Dictionary<char, ushort>();
            for (ushort i = 0; i < _BVTable.Length; i++)
                BaseChar[_BVTable[i]] = i;
            // Digits 0 to 5 of the code go to positions 11, 10, 3, 8, 4 and 6. Digits 6 to 9, at
            // positions 2, 5, 7 and 9, always read "1", "4", "1" and "7", so their weight is in ADD.
            Displacements = new ushort[] { 11, 10, 3, 8, 4, 6, 2, 5, 7, 9 };
            ADD = 8728348608;
            for (ushort i = 0; i < 4; i++)
                ADD += BaseChar["1417"[i]] * Exponentiation(58, (ulong)(6 + i));
        }

        public static string ToAVString(string bv)
        {
            return string.Format("av{0}", ToAVNumber(bv));
        }

        public static ulong ToAVNumber(string bv)
        {
            ulong avnum = 0;

            // Reads digit i from position Displacements[i] of the full string, prefix included, so
            // bv needs at least 12 characters, and any character outside the table throws.
            for (ushort i = 0; i < Displacements.Length; i++)
                avnum += BaseChar[bv[Displacements[i]]] * Exponentiation(58, i);

            return (avnum - ADD) ^ XOR;
        }

        public static string ToBVString(string av)
        {
            // ulong.Parse accepts only the digits, so the caller must remove any "av" prefix
            // first.
            return ToBVString(ulong.Parse(av));
        }

        public static string ToBVString(ulong av)
        {
            char[] bv = new char[10];

            av = (av ^ XOR) + ADD;

            for (ushort i = 0; i < Displacements.Length; i++)
                bv[Displacements[i] - 2] = BVTable[Convert.ToInt32(av / Exponentiation(58, i) % 58)];

            return string.Format("BV{0}", new string(bv));
        }

        /// <summary>
        /// The largest power used is 58^9, which fits in a ulong.
        /// </summary>
        private static ulong Exponentiation(ulong n, ulong p)
        {
            ulong result = 1;

            for (uint i = 0; i < p; i++)
                result *= n;

            return result;
        }

    }
}
