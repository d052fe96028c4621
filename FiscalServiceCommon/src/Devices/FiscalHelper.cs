namespace FiscalServiceCommon.Devices
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class FiscalHelper
    {
        /// <summary>
        /// Each byte holds two decimal digits, most significant byte first. For example, {0x12,
        /// 0x34} gives 1234. An empty array returns -1.
        /// </summary>
        public static long BcdToLong(byte[] data)
        {
            if (data.Length < 1)
            {
                return -1L;
            }
            long num = 0L;
            for (int i = 0; i < data.Length; i++)
            {
                num = (num * 100L) + BcdToInt(data[i]);
            }
            return num;
        }

        /// <summary>
        /// The last byte holds the hundredths and the bytes before it hold the integer part. For
        /// example, {0x12, 0x34, 0x56} gives 1234.56. Fewer than 2 bytes returns -1.
        /// </summary>
        public static decimal BcdToDecimal(byte[] data)
        {
            int length = data.Length;
            if (length < 2)
            {
                return (decimal) -1;
            }
            int num2 = BcdToInt(data[length - 1]);
            int num3 = 0;
            for (int i = 0; i < (length - 1); i++)
            {
                num3 = (num3 * 100) + BcdToInt(data[i]);
            }
            return (decimal) (((double) num3) + (((double) num2) * 0.01));
        }

        /// <summary>
        /// Tens are in the high nibble and units in the low nibble. For example, 0x47 gives 47.
        /// </summary>
        public static int BcdToInt(byte b)
        {
            int num = b >> 4;
            int num2 = b & 15;
            int num3 = 0;
            num3 *= 10;
            num3 += num;
            num3 *= 10;
            return (num3 + num2);
        }

        public static string BcdToStr(byte b) => 
            BitConverter.ToString(new byte[] { b });

        /// <summary>
        /// Produces 5 bytes: 8 integer digits in bytes 0 to 3, then the hundredths in byte 4. For
        /// example, 1234.56 gives 00 00 12 34 56. Digits beyond the hundredths are truncated.
        /// </summary>
        public static byte[] DecimalToBcd(decimal sum)
        {
            if (sum >= 100000000M)
            {
                throw new ArgumentOutOfRangeException("value mast be less then 100000000");
            }
            byte[] buffer = new byte[5];
            int num = (int) ((sum - decimal.Truncate(sum)) * 100M);
            int integerPart = (int) decimal.Truncate(sum);
            for (int i = 3; i >= 0; i--)
            {
                buffer[i] = IntToBcd(integerPart % 100);
                integerPart /= 100;
            }
            buffer[4] = IntToBcd(num);
            return buffer;
        }

        /// <summary>
        /// Encodes the amount in hundredths as little-endian bytes. For example, 12.34 becomes 1234
        /// = 0x04D2, giving D2 04 00 00 00.
        /// </summary>
        public static byte[] DecimalToYarusMoney(decimal sum)
        {
            byte[] buffer = new byte[5];
            long num = (long) (sum * 100M);
            int num2 = 0;
            while (num > 0L)
            {
                buffer[num2++] = (byte) (num & 255L);
                num = num >> 8;
            }
            return buffer;
        }

        /// <summary>
        /// The end index is exclusive. Bytes are decoded with code page 866.
        /// </summary>
        public static string ExtractString(byte[] data, int start, int end) => 
            Encoding.GetEncoding(866).GetString(data, start, end - start);

        /// <summary>
        /// Little-endian: byte i is shifted by 8*i bits. For example, {0xD2, 0x04} gives 1234.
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
        /// Accepts only 0 to 99. For example, 47 gives 0x47.
        /// </summary>
        public static byte IntToBcd(int i)
        {
            if ((i < 0) || (i >= 100))
            {
                throw new ArgumentOutOfRangeException("value mast be less then 100");
            }
            return (byte) (((i / 10) << 4) | (i % 10));
        }

        public static byte[] LongToBcd(long value)
        {
            byte[] buffer = new byte[4];
            for (int i = 3; i >= 0; i--)
            {
                int num2 = (int) (value % 100L);
                buffer[i] = (byte) (((num2 / 10) << 4) | (num2 % 10));
                value = value / 100L;
            }
            return buffer;
        }

        /// <summary>
        /// Passes the address of the first array element to the native routine, which works on the
        /// buffer in place.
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
