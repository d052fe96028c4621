// Stand-in for the PayKiosk cash register (a device): it speaks the register's serial
// exchange on one end of a pseudo-terminal pair, keeps the register's state, prints every
// check and report it makes, and takes conditions as lines on its standard input:
// "paper out", "paper in", "jam", "jam cleared", "shift over", "empty check".
// Usage: RegisterStub.exe <pty> <serial number> <INN> <EKLZ number>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RegisterStub
{
    class Document
    {
        public long KpkValue;
        public DateTime Date;
        public decimal Sum;
    }

    class Register
    {
        const byte STX = 0x02, ETX = 0x03, DLE = 0x10;

        readonly long serial, inn, eklz;
        readonly Dictionary<long, Document> documents = new Dictionary<long, Document>();
        readonly object sync = new object();

        bool shiftOpen;
        DateTime shiftOpened;
        bool checkOpen, testCheck;
        int checkLines;
        decimal checkSum, shiftSum;
        long checkNumber = 1, documentNumber = 1, kpkNumber;
        bool buffer;
        int freeCells = 30;
        bool paperOut, jam;

        public Register(long serial, long inn, long eklz)
        {
            this.serial = serial;
            this.inn = inn;
            this.eklz = eklz;
        }

        public void Run(Stream input, Stream output)
        {
            new Thread(ReadConditions) { IsBackground = true }.Start();
            Console.WriteLine("Register stand-in: ККМ {0}, ИНН {1}, ЭКЛЗ {2}", serial, inn, eklz);
            while (true)
            {
                byte[] request = ReadFrame(input);
                if (request == null || request.Length < 3)
                    continue;
                List<byte> reply;
                lock (sync)
                {
                    reply = Execute(request[2], request.Skip(3).ToArray());
                }
                WriteFrame(output, reply);
            }
        }

        void ReadConditions()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (sync)
                {
                    switch (line.Trim().ToLowerInvariant())
                    {
                        case "paper out": paperOut = true; break;
                        case "paper in": paperOut = false; break;
                        case "jam": jam = true; break;
                        case "jam cleared": jam = false; break;
                        case "shift over":
                            shiftOpen = true;
                            shiftOpened = DateTime.Now.AddHours(-25);
                            break;
                        case "empty check":
                            checkOpen = true;
                            testCheck = false;
                            checkLines = 0;
                            checkSum = 0;
                            break;
                        default:
                            Console.WriteLine("# unknown condition: " + line);
                            continue;
                    }
                    Console.WriteLine("# condition: " + line.Trim());
                }
            }
        }

        List<byte> Execute(byte command, byte[] p)
        {
            List<byte> data = new List<byte>();
            int error = 0;
            bool ready = !paperOut && !jam;
            bool overdue = shiftOpen && DateTime.Now - shiftOpened > TimeSpan.FromHours(24);
            switch (command)
            {
                case 0xA5:
                    // The version bytes and the device name are fixed, so every instance reports
                    // the same identity, whereas a real register reports its own.
                    data.Add(0x02);
                    data.Add(0x05);
                    data.AddRange(Encoding.GetEncoding(866).GetBytes("PayKiosk VKP-80"));
                    break;
                case 0x3F:
                    data.AddRange(Bcd(serial, 4));
                    data.AddRange(Bcd(inn, 6));
                    data.Add(1);
                    data.AddRange(Bcd(checkNumber, 2));
                    data.AddRange(Bcd(documentNumber, 4));
                    break;
                case 0x45:
                    data.Add((byte)((paperOut ? 1 : 0) | (jam ? 2 : 0)));
                    error = checkOpen ? (checkLines == 0 ? 137 : 155) : overdue ? 136 : 0;
                    break;
                case 0xAD:
                    data.AddRange(Bcd(eklz, 5));
                    break;
                case 0x92:
                    error = !ready ? 103 : checkOpen ? 155 : overdue ? 136 : 0;
                    if (error == 0)
                    {
                        if (!shiftOpen)
                        {
                            shiftOpen = true;
                            shiftOpened = DateTime.Now;
                        }
                        checkOpen = true;
                        testCheck = p.Length > 0 && p[0] == 1;
                        checkLines = 0;
                        checkSum = 0;
                    }
                    break;
                case 0x52:
                    error = !checkOpen ? 156 : !ready ? 103 : 0;
                    if (error == 0)
                    {
                        checkSum += Money(p, 0);
                        checkLines++;
                    }
                    break;
                case 0x4A:
                    error = !checkOpen ? 156 : !ready ? 103 : 0;
                    if (error == 0)
                        CloseCheck();
                    break;
                case 0x59:
                    error = !checkOpen ? 156 : !ready ? 103 : 0;
                    if (error == 0)
                    {
                        checkOpen = false;
                        Print(DateTime.Now, "ЧЕК АННУЛИРОВАН", "СУММА " + checkSum.ToString("F2"));
                    }
                    break;
                case 0xAE:
                    data.AddRange(Bcd(kpkNumber, 4));
                    break;
                case 0xAF:
                    Document doc;
                    if (p.Length < 4 || !documents.TryGetValue(FromBcd(p, 0, 4), out doc))
                    {
                        error = 160;
                        break;
                    }
                    data.AddRange(Bcd(serial, 4));
                    data.AddRange(Bcd(inn, 6));
                    data.AddRange(Bcd(eklz, 5));
                    data.AddRange(Bcd(doc.KpkValue, 4));
                    data.AddRange(new[] { doc.Date.Year % 100, doc.Date.Month, doc.Date.Day, doc.Date.Hour, doc.Date.Minute }.Select(n => Bcd(n, 1)[0]));
                    data.AddRange(Bcd((long)(doc.Sum * 100), 5));
                    break;
                case 0xB0:
                    error = checkOpen ? 155 : 0;
                    if (error == 0)
                    {
                        buffer = p.Length > 0 && p[0] == 1;
                        data.AddRange(Bcd(freeCells, 2));
                        Console.WriteLine("# Z-report buffer {0}, free cells {1}", buffer ? "on" : "off", freeCells);
                    }
                    break;
                case 0x5A:
                    error = checkOpen ? 155 : !ready ? 103 : 0;
                    if (error == 0)
                    {
                        if (buffer && freeCells > 0)
                            freeCells--;
                        Print(DateTime.Now, "Z-ОТЧЕТ" + (buffer ? " (БУФЕР)" : ""), "СМЕНА ЗАКРЫТА", "ИТОГ СМЕНЫ =" + shiftSum.ToString("F2"),
                            "ЧЕКОВ " + (checkNumber - 1));
                        documentNumber++;
                        shiftOpen = false;
                        shiftSum = 0;
                        checkNumber = 1;
                    }
                    break;
                case 0x67:
                    error = checkOpen ? 155 : !ready ? 103 : 0;
                    if (error == 0)
                    {
                        Print(DateTime.Now, "X-ОТЧЕТ", "ИТОГ СМЕНЫ =" + shiftSum.ToString("F2"), "ЧЕКОВ " + (checkNumber - 1));
                        documentNumber++;
                    }
                    break;
                default:
                    error = 1;
                    break;
            }
            data.InsertRange(0, new byte[] { 0x55, (byte)error });
            return data;
        }

        void CloseCheck()
        {
            DateTime now = DateTime.Now;
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            checkOpen = false;
            if (testCheck)
            {
                Print(now, "ТЕСТОВЫЙ ЧЕК", "ИТОГ =" + checkSum.ToString("F2"));
                return;
            }
            // The KPK value below is plain arithmetic on the counters, the sum, the minute and the
            // serial number, taken modulo 100000000. It is not the cryptographic check code that a
            // real EKLZ produces.
            kpkNumber++;
            // КПК - контрольное значение, вычисляемое из данных самого документа
            long kpkValue = (kpkNumber * 7919 + documentNumber * 104729 + (long)(checkSum * 100) * 31
                             + now.Ticks / TimeSpan.TicksPerMinute + serial) % 100000000;
            documents[kpkNumber] = new Document { KpkValue = kpkValue, Date = now, Sum = checkSum };
            Print(now, "ЧЕК ПРОДАЖИ",
                string.Format("ЧЕК {0} ДОК {1}", checkNumber, documentNumber),
                "ИТОГ =" + checkSum.ToString("F2"),
                "НАЛИЧНЫМИ =" + checkSum.ToString("F2"),
                string.Format("КПК {0} {1:D8}", kpkNumber, kpkValue));
            shiftSum += checkSum;
            checkNumber++;
            documentNumber++;
        }

        void Print(DateTime date, string title, params string[] lines)
        {
            Console.WriteLine("----------------------------------------");
            Console.WriteLine(title);
            Console.WriteLine("ККМ {0} ИНН {1} ЭКЛЗ {2}", serial, inn, eklz);
            Console.WriteLine(date.ToString("dd.MM.yyyy HH:mm"));
            foreach (string line in lines)
                Console.WriteLine(line);
            Console.WriteLine("----------------------------------------");
        }

        static byte[] ReadFrame(Stream port)
        {
            int b;
            while ((b = port.ReadByte()) != STX)
            {
                if (b < 0)
                    throw new EndOfStreamException();
            }
            List<byte> payload = new List<byte>();
            byte crc = 0;
            bool bad = false;
            while (true)
            {
                b = ReadByte(port);
                crc ^= (byte)b;
                if (b == ETX)
                    break;
                if (b == DLE)
                {
                    b = ReadByte(port);
                    crc ^= (byte)b;
                    bad |= b != DLE && b != ETX;
                }
                payload.Add((byte)b);
            }
            if (ReadByte(port) != crc || bad)
            {
                Console.WriteLine("# bad frame ignored");
                return null;
            }
            return payload.ToArray();
        }

        static int ReadByte(Stream port)
        {
            int b = port.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return b;
        }

        static void WriteFrame(Stream port, List<byte> payload)
        {
            List<byte> frame = new List<byte> { STX };
            foreach (byte b in payload)
            {
                if (b == DLE || b == ETX)
                    frame.Add(DLE);
                frame.Add(b);
            }
            frame.Add(ETX);
            frame.Add(frame.Skip(1).Aggregate((byte)0, (c, b) => (byte)(c ^ b)));
            port.Write(frame.ToArray(), 0, frame.Count);
            port.Flush();
        }

        static byte[] Bcd(long value, int length)
        {
            byte[] result = new byte[length];
            for (int i = length - 1; i >= 0; i--, value /= 100)
                result[i] = (byte)(((value % 100) / 10) << 4 | (value % 10));
            return result;
        }

        static long FromBcd(byte[] data, int start, int length)
        {
            long value = 0;
            for (int i = start; i < start + length; i++)
                value = value * 100 + (data[i] >> 4) * 10 + (data[i] & 15);
            return value;
        }

        static decimal Money(byte[] data, int start)
        {
            return data.Length < start + 5 ? 0 : FromBcd(data, start, 5) / 100m;
        }

        static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: RegisterStub.exe <pty> <serial number> <INN> <EKLZ number>");
                return;
            }
            Register register = new Register(long.Parse(args[1]), long.Parse(args[2]), long.Parse(args[3]));
            try
            {
                using (FileStream input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                using (FileStream output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                    register.Run(input, output);
            }
            catch (IOException)
            {
                Console.WriteLine("Register stand-in: the line is closed");
            }
        }
    }
}
