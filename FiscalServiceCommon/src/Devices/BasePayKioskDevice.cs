/*
 * Drives a PayKiosk cash register over its serial line. Each public command goes through Execute,
 * which calls Exchange to frame, escape and checksum the request, write it, read the reply with
 * ReadFrame and unescape it with ClearDle. Execute then rejects replies that carry an error code
 * or have too few bytes, and the results are cut out of fixed BCD fields with Part. Every exchange
 * records LastErrorByte and LastErrorMessage through SetError, so after a false or null result the
 * caller reads the cause there. RecognizeDevice and Init leave their properties unchanged when a
 * command fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FiscalServiceCommon.Devices
{
    /// <summary>
    /// ККМ PayKiosk на последовательном порту. Кадр: STX | пароль, команда, параметры с
    /// DLE-экранированием | ETX | CRC (XOR байтов после STX по ETX включительно). Ответ:
    /// 0x55 | код ошибки | данные. The port is opened on the first exchange.
    /// </summary>
    public abstract class BasePayKioskDevice : ComPortDevice
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte DLE = 0x10;
        private const byte REPLY = 0x55;

        /// <summary>Ошибка линии: нет ответа, неверный кадр или контрольная сумма</summary>
        public const byte LineError = 0xFF;

        protected BasePayKioskDevice(string pname)
            : base(pname, DeviceType.Atol)
        {
        }

        #region Свойства

        public string DeviceName { get; private set; }

        public string Soft { get; private set; }

        public bool IsFiscal { get; private set; }

        public long SerialNumber { get; private set; }

        public long Eklz { get; private set; }

        public FiscalState FiscalState { get; private set; }

        public PrinterState PrinterState { get; private set; }

        public byte LastErrorByte { get; private set; }

        public string LastErrorMessage { get; private set; }

        #endregion

        #region Команды

        public bool RecognizeDevice()
        {
            byte[] data = Execute(0xA5, 2);
            if (data == null)
                return false;
            Soft = string.Format("{0}.{1}", FiscalHelper.BcdToInt(data[0]), FiscalHelper.BcdToInt(data[1]));
            DeviceName = FiscalHelper.ExtractString(data, 2, data.Length);
            return true;
        }

        public void Init()
        {
            // Reply layout used here and in GetCheckAndDocNumber: bytes 0–3 serial number, byte 10
            // fiscal flag (1 means fiscal), 11–12 check number, 13–16 document number, at least 17
            // bytes in all.
            byte[] data = Execute(0x3F, 17);
            if (data != null)
            {
                SerialNumber = FiscalHelper.BcdToLong(Part(data, 0, 4));
                IsFiscal = data[10] == 1;
            }
            long eklz;
            // Runs even when the 0x3F query failed; Eklz is updated only on success, so a failed
            // query keeps the earlier number.
            if (GetEklz(out eklz))
                Eklz = eklz;
        }

        public void GetCurrentState()
        {
            // Uses Exchange rather than Execute, so the status byte is read even when the reply
            // carries a nonzero error code such as an open check. Bit 0 is tested before bit 1: a
            // byte of 0x03 gives NoPaper, not PaperJam. A line failure or empty data gives Other.
            byte[] data = Exchange(0x45);
            if (data == null || data.Length == 0)
                PrinterState = PrinterState.Other;
            else if (data[0] == 0)
                PrinterState = PrinterState.Ok;
            else if ((data[0] & 1) != 0)
                PrinterState = PrinterState.NoPaper;
            else if ((data[0] & 2) != 0)
                PrinterState = PrinterState.PaperJam;
            else
                PrinterState = PrinterState.Other;
        }

        public void GetCurrentFiscalState()
        {
            // Only the error code of the 0x45 reply matters here, not its data. The code and
            // message, including LineError after a failed line, are mapped to the fiscal state by
            // EventArgsFiscalPayKoisk.
            Exchange(0x45);
            FiscalState = (FiscalState)new EventArgsFiscalPayKoisk(LastErrorByte, LastErrorMessage).Status;
        }

        public bool GetEklz(out long eklz)
        {
            byte[] data = Execute(0xAD, 5);
            eklz = data == null ? 0 : FiscalHelper.BcdToLong(Part(data, 0, 5));
            return data != null;
        }

        public bool OpenCheck(bool test)
        {
            return Execute(0x92, 0, (byte)(test ? 1 : 0)) != null;
        }

        /// <summary>
        /// Чек целиком: открытие, сумма, закрытие. A check left open by a failure is cancelled,
        /// and the first error is kept.
        /// </summary>
        public bool Payment(decimal AmountFrom)
        {
            if (!OpenCheck(false))
                return false;
            if (Execute(0x52, 0, FiscalHelper.DecimalToBcd(AmountFrom)) != null && CloseCheck())
                return true;

            // CancelCheck runs its own exchange and overwrites LastErrorByte, so the failing code
            // is saved first and put back with SetError. A failed OpenCheck returns earlier, and
            // then nothing is cancelled.
            byte error = LastErrorByte;
            CancelCheck();
            SetError(error);
            return false;
        }

        public bool CloseCheck()
        {
            return Execute(0x4A, 0) != null;
        }

        public bool CancelCheck()
        {
            return Execute(0x59, 0) != null;
        }

        public bool GetLastKPK(out long kpkNumber)
        {
            byte[] data = Execute(0xAE, 4);
            kpkNumber = data == null ? 0 : FiscalHelper.BcdToLong(Part(data, 0, 4));
            return data != null;
        }

        public bool GetEklzDocument(long numberKPK, out long sn, out long inn, out long eklz, out long valueKPK, out DateTime docDate, out decimal docSum)
        {
            sn = inn = eklz = valueKPK = 0;
            docDate = DateTime.MinValue;
            docSum = 0;

            // The KPK number goes as BCD, and the reply needs at least 29 bytes: 0–3 serial
            // number, 4–9 INN, 10–14 EKLZ, 15–18 KPK value, 19–23 two-digit year, month, day, hour
            // and minute as single BCD bytes, 24–28 sum.
            byte[] data = Execute(0xAF, 29, FiscalHelper.LongToBcd(numberKPK));
            if (data == null)
                return false;
            sn = FiscalHelper.BcdToLong(Part(data, 0, 4));
            inn = FiscalHelper.BcdToLong(Part(data, 4, 6));
            eklz = FiscalHelper.BcdToLong(Part(data, 10, 5));
            valueKPK = FiscalHelper.BcdToLong(Part(data, 15, 4));
            docDate = new DateTime(2000 + FiscalHelper.BcdToInt(data[19]), FiscalHelper.BcdToInt(data[20]),
                FiscalHelper.BcdToInt(data[21]), FiscalHelper.BcdToInt(data[22]), FiscalHelper.BcdToInt(data[23]), 0);
            docSum = FiscalHelper.BcdToDecimal(Part(data, 24, 5));
            return true;
        }

        public bool GetCheckAndDocNumber(out long checkNumber, out long docNumber)
        {
            byte[] data = Execute(0x3F, 17);
            checkNumber = data == null ? 0 : FiscalHelper.BcdToLong(Part(data, 11, 2));
            docNumber = data == null ? 0 : FiscalHelper.BcdToLong(Part(data, 13, 4));
            return data != null;
        }

        public bool SetZReportBuffer(bool useBuffer, out int freeBufferLength)
        {
            byte[] data = Execute(0xB0, 2, (byte)(useBuffer ? 1 : 0));
            freeBufferLength = data == null ? 0 : (int)FiscalHelper.BcdToLong(data);
            return data != null;
        }

        public bool ZReport()
        {
            return Execute(0x5A, 0) != null;
        }

        public bool XReport()
        {
            return Execute(0x67, 0) != null;
        }

        #endregion

        #region Обмен с ККМ

        /// <summary>
        /// Данные успешного ответа (код ошибки 0, не короче length), иначе null.
        /// </summary>
        private byte[] Execute(byte command, int length, params byte[] parameters)
        {
            byte[] data = Exchange(command, parameters);
            // A success code with too little data becomes LineError. Example: Init asks for 17
            // bytes, and a 10-byte reply with code 0 gives null and LastErrorByte 0xFF. This check
            // is what lets callers index fixed offsets and call Part without range errors.
            if (data != null && LastErrorByte == 0 && data.Length < length)
            {
                SetError(LineError);
                return null;
            }
            return LastErrorByte == 0 ? data : null;
        }

        /// <summary>
        /// Отправляет запрос и читает ответ; LastErrorByte - код ошибки ответа. Returns the reply
        /// data, or null when the line fails.
        /// </summary>
        private byte[] Exchange(byte command, params byte[] parameters)
        {
            // Each DLE or ETX byte in the body gets a DLE in front, so an unescaped ETX can only
            // mean the end of the frame; for example, a parameter byte 0x03 is sent as 0x10 0x03.
            List<byte> frame = new List<byte>() { STX };
            foreach (byte b in new byte[] { 0x00, 0x00, command }.Concat(parameters))
            {
                if (b == DLE || b == ETX)
                    frame.Add(DLE);
                frame.Add(b);
            }
            frame.Add(ETX);
            // The checksum is the XOR of everything after STX, escapes and ETX included. Example
            // for 0x45 without parameters: 0x00 ^ 0x00 ^ 0x45 ^ 0x03 = 0x46.
            byte crc = 0;
            for (int i = 1; i < frame.Count; i++)
                crc ^= frame[i];
            frame.Add(crc);

            try
            {
                if (!CPort.IsOpen)
                    CPort.Open();
                // Drops stale bytes left from an earlier reply, so the frame read next answers
                // this request.
                CPort.DiscardInBuffer();
                CPort.Write(frame.ToArray(), 0, frame.Count);

                byte[] reply = ClearDle(ReadFrame());
                if (reply.Length < 2 || reply[0] != REPLY)
                    throw new InvalidDataException("Неверный формат ответа ККМ");
                SetError(reply[1]);
                return Part(reply, 2, reply.Length - 2);
            }
            catch (Exception ex) when (!(ex is ClearDleException))
            {
                // A port error, a bad checksum or a reply without 0x55 all end as LineError with
                // null. A ClearDleException is kept out of the filter and propagates to the caller
                // of the command.
                SetError(LineError);
                return null;
            }
        }

        /// <summary>
        /// Читает кадр ответа и возвращает его данные в экранированном виде.
        /// </summary>
        private byte[] ReadFrame()
        {
            while (CPort.ReadByte() != STX)
            {
            }
            List<byte> packet = new List<byte>();
            byte crc = 0;
            while (true)
            {
                byte b = (byte)CPort.ReadByte();
                crc ^= b;
                if (b == ETX)
                    break;
                packet.Add(b);
                // The byte after a DLE is taken as data even if it is ETX, so an escaped ETX does
                // not end the frame. The escapes stay in the packet, and ClearDle removes them.
                if (b == DLE)
                {
                    b = (byte)CPort.ReadByte();
                    crc ^= b;
                    packet.Add(b);
                }
            }
            if ((byte)CPort.ReadByte() != crc)
                throw new InvalidDataException("Неверная контрольная сумма ответа ККМ");
            return packet.ToArray();
        }

        private static byte[] ClearDle(byte[] packet)
        {
            List<byte> result = new List<byte>();
            for (int i = 0; i < packet.Length; i++)
            {
                // A DLE must be followed by DLE or ETX; the index skips the DLE and keeps only the
                // follower, so 0x10 0x10 becomes one 0x10. Any other follower throws. ReadFrame
                // always stores a byte after a DLE, so the follower exists.
                if (packet[i] == DLE && packet[++i] != DLE && packet[i] != ETX)
                {
                    throw new ClearDleException(packet, new InvalidDataException(
                        string.Format("За DLE следует байт 0x{0:X2}", packet[i])));
                }
                result.Add(packet[i]);
            }
            return result.ToArray();
        }

        private static byte[] Part(byte[] data, int start, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, start, result, 0, length);
            return result;
        }

        private void SetError(byte code)
        {
            LastErrorByte = code;
            // Any code without a fixed message, such as 42, becomes "Ошибка ККМ 42", with the code
            // in decimal.
            switch (code)
            {
                case 0: LastErrorMessage = "Ошибок нет"; break;
                case 103: LastErrorMessage = "Принтер не готов"; break;
                case 136: LastErrorMessage = "Смена превысила 24 часа, необходим Z-отчет"; break;
                case 137: LastErrorMessage = "Открыт пустой чек"; break;
                case 155: LastErrorMessage = "Чек открыт, операция невозможна"; break;
                case 156: LastErrorMessage = "Чек не открыт"; break;
                case 160: LastErrorMessage = "Документ не найден"; break;
                case LineError: LastErrorMessage = "Нет связи с ККМ"; break;
                default: LastErrorMessage = "Ошибка ККМ " + code; break;
            }
        }

        #endregion
    }
}
