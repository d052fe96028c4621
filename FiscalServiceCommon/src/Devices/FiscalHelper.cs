/*
 * Converts between numbers and the byte layouts a fiscal device uses: packed BCD with two decimal
 * digits per byte and the most significant byte first, little-endian binary integers and money,
 * and code page 866 text. The multi-byte BCD routines are built on the one-byte steps BcdToInt and
 * IntToBcd, applied across fixed-length buffers.
 */
namespace FiscalServiceCommon.Devices
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class FiscalHelper
    {
        /// <summary>
        /// Reads the bytes as big-endian BCD and adds two decimal digits per byte, so {0x12, 0x34}
        /// gives 1234; an empty array returns -1.
        /// </summary>
        public static long BcdToLong(byte[] data)
        {
            if (data.Length < 1)
            {
                return -1L;
            }
            long result = 0L;
            for (int i = 0; i < data.Length; i++)
            {
                result = (result * 100L) + BcdToInt(data[i]);
            }
            return result;
        }

        /// <summary>
        /// Treats the last byte as hundredths and all earlier bytes as the BCD integer part, so
        /// {0x01, 0x23, 0x45} gives 123.45; fewer than two bytes return -1.
        /// </summary>
        public static decimal BcdToDecimal(byte[] data)
        {
            int length = data.Length;
            if (length < 2)
            {
                return -1M;
            }
            int hundredths = BcdToInt(data[length - 1]);
            int integerPart = 0;
            for (int i = 0; i < (length - 1); i++)
            {
                integerPart = (integerPart * 100) + BcdToInt(data[i]);
            }
            return (decimal) (integerPart + (hundredths * 0.01));
        }

        /// <summary>
        /// The high nibble is the tens digit and the low nibble the units digit, so 0x45 gives 45.
        /// </summary>
        public static int BcdToInt(byte b)
        {
            int tens = b >> 4;
            int units = b & 15;
            return (tens * 10) + units;
        }

        public static string BcdToStr(byte b) => 
            BitConverter.ToString(new byte[] { b });

        /// <summary>
        /// Produces five bytes: eight BCD digits of the integer part, then two digits of
        /// hundredths, with any further fraction digits truncated, so 1234.567 gives 00 00 12 34
        /// 56.
        /// </summary>
        public static byte[] DecimalToBcd(decimal sum)
        {
            if (sum >= 100000000M)
            {
                throw new ArgumentOutOfRangeException("value mast be less then 100000000");
            }
            byte[] buffer = new byte[5];
            int hundredths = (int) ((sum - decimal.Truncate(sum)) * 100M);
            int integerPart = (int) decimal.Truncate(sum);
            for (int i = 3; i >= 0; i--)
            {
                buffer[i] = IntToBcd(integerPart % 100);
                integerPart /= 100;
            }
            buffer[4] = IntToBcd(hundredths);
            return buffer;
        }

        /// <summary>
        /// Stores the sum in hundredths as a little-endian integer across five bytes, so 12.34
        /// becomes 1234 (0x04D2), giving D2 04 00 00 00; a zero or negative sum leaves every byte
        /// zero.
        /// </summary>
        public static byte[] DecimalToYarusMoney(decimal sum)
        {
            byte[] buffer = new byte[5];
            long value = (long) (sum * 100M);
            int index = 0;
            while (value > 0L)
            {
                buffer[index++] = (byte) (value & 255L);
                value = value >> 8;
            }
            return buffer;
        }

        /// <summary>
        /// End is exclusive, because the byte count passed is end minus start.
        /// </summary>
        public static string ExtractString(byte[] data, int start, int end) => 
            Encoding.GetEncoding(866).GetString(data, start, end - start);

        /// <summary>
        /// Combines the bytes little-endian, with the first byte lowest, so {0x34, 0x12} gives
        /// 0x1234, which is 4660.
        /// </summary>
        public static long HexToInt(byte[] data)
        {
            long result = 0L;
            if ((data == null) || (data.Length == 0))
            {
                throw new Exception("Ошибочный формат данных для перевода");
            }
            for (int i = 0; i < data.Length; i++)
            {
                result |= ((long) data[i]) << (8 * i);
            }
            return result;
        }

        /// <summary>
        /// Packs a value from 0 to 99 into one BCD byte with the tens digit in the high nibble, so
        /// 45 becomes 0x45.
        /// </summary>
        public static byte IntToBcd(int i)
        {
            if ((i < 0) || (i >= 100))
            {
                throw new ArgumentOutOfRangeException("value mast be less then 100");
            }
            return (byte) (((i / 10) << 4) | (i % 10));
        }

        /// <summary>
        /// Writes the low eight decimal digits into four big-endian BCD bytes and drops any higher
        /// digits, so 1234 gives 00 00 12 34.
        /// </summary>
        public static byte[] LongToBcd(long value)
        {
            byte[] buffer = new byte[4];
            for (int i = 3; i >= 0; i--)
            {
                int twoDigits = (int) (value % 100L);
                buffer[i] = (byte) (((twoDigits / 10) << 4) | (twoDigits % 10));
                value = value / 100L;
            }
            return buffer;
        }

        /// <summary>
        /// Passes arg_4 and the address of the array's first element to the native entry point
        /// declared below.
        /// </summary>
        public static void PrepareSecureBytes(int arg_4, byte[] data)
        {
            IntPtr zero = IntPtr.Zero;
            zero = Marshal.UnsafeAddrOfPinnedArrayElement(data, 0);
            NativePrepareSecureBytes(arg_4, zero);
        }

        [DllImport("kitpay.dll", EntryPoint="sub_452680", CharSet=CharSet.Ansi, SetLastError=false)]
        private static extern void NativePrepareSecureBytes(int arg_4, IntPtr dataPointer);
    }
}
