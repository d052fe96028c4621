/*
 * Carries a byte packet that failed escape-character removal, stored as uppercase hex text for
 * logging. The inner exception is kept as the cause.
 */
using System;

namespace FiscalServiceCommon
{
    public class ClearDleException: Exception
    {
        public string InputPacket
        {
            get
            {
                return _inputPacket;
            }
        }

        private string _inputPacket = string.Empty;

        public ClearDleException(byte[] inputPacket, Exception innerException):base("Ошибка удаления экранирующих символов", innerException)
        {
            if (inputPacket != null)
            {
                foreach(byte b in inputPacket)
                {
                    // Each byte becomes one entry with a trailing separator, so {0x1b, 0x02} gives
                    // "0X1B, 0X02, ". ToUpper also turns the x into X. A null packet leaves the
                    // text empty.
                    _inputPacket +=  string.Format("0x{0:x2}, ", b).ToUpper();
                }
            }
        }
    }
}
