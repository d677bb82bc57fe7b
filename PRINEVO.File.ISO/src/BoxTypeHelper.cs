/*
 * Turns a BoxType's numeric value into a four-character string: its four bytes are put high byte
 * first, each non-printable byte becomes '?', and the result is decoded as ASCII.
 */
using System;
using System.Text;
using System.Linq;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    static class BoxTypeHelper
    {
        public static string ToString (BoxType boxType)
        {
            var typebytes = BitConverter.GetBytes ((uint)boxType);
            // BitConverter follows machine byte order, so on a little-endian machine this reversal
            // puts the high byte first.
            Array.Reverse (typebytes);
            for (int i = 0; i < typebytes.Length; i++)
            {
                if (typebytes [i] < 32 || typebytes [i] >= 127)
                {
                    typebytes [i] = 63; //ASCII for '?' char
                }
            }

            var str = string.Empty;
            try
            {
                str = Encoding.ASCII.GetString (typebytes);
            }
            catch { }
            if (str == null)
                str = string.Empty;

            return str;
        }
    }
}
