/*
 * Sends one payment to the fiscal server from the command line. The password argument is used only
 * to compute the signature together with a new GUID; the GUID and the signature are sent, the
 * password is not. With "oneway", RegisterPayment2 is called and 0 is returned. Otherwise
 * RegisterPayment gives back the error code, which becomes the exit code, and the check data when
 * the server returns it.
 */
using System;
using System.Globalization;
using FiscalService;
using FiscalServiceContracts;

namespace TerminalExample
{
    /// <summary>
    /// Платежный терминал: регистрирует один платеж на фискальном сервере.
    /// Usage: TerminalExample.exe terminal transaction sum password [priority | oneway]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: TerminalExample.exe terminal transaction sum password [priority | oneway]");
                return 2;
            }
            long terminal = long.Parse(args[0]);
            long transaction = long.Parse(args[1]);
            // Invariant culture means the sum is written with a dot, such as 150.50, whatever the
            // machine's locale.
            decimal sum = decimal.Parse(args[2], CultureInfo.InvariantCulture);
            string mode = args.Length > 4 ? args[4] : string.Empty;

            string guid = Guid.NewGuid().ToString();
            string sign = SecurityHelper.GetFiscalPaymentSign(terminal, transaction, sum, guid, args[3]);

            using (FiscalServiceClient client = new FiscalServiceClient())
            {
                if (mode == "oneway")
                {
                    client.RegisterPayment2(terminal, transaction, sum, guid, sign);
                    Console.WriteLine("Payment sent one-way; no answer comes back");
                    return 0;
                }

                int errorCode;
                // Any fifth argument other than "priority" or "oneway" gives an ordinary,
                // non-priority request.
                FiscalPayment fp = client.RegisterPayment(terminal, transaction, sum, guid, sign, mode == "priority", out errorCode);
                Console.WriteLine("Error code: {0}", errorCode);
                if (fp != null)
                {
                    Console.WriteLine("Sum: {0}", fp.Sum);
                    Console.WriteLine("Check date: {0:dd.MM.yyyy HH:mm}", fp.CheckDate);
                    Console.WriteLine("Check number: {0}", fp.CheckNumber);
                    Console.WriteLine("Document number: {0}", fp.DocumentNumber);
                    Console.WriteLine("KPK number: {0}", fp.KpkNumber);
                    // D8 pads the KPK value to eight digits: 1234 prints as 00001234.
                    Console.WriteLine("KPK value: {0:D8}", fp.KpkValue);
                    Console.WriteLine("INN: {0}", fp.Inn);
                    Console.WriteLine("EKLZ: {0}", fp.Eklz);
                    Console.WriteLine("Serial number: {0}", fp.SerialNumber);
                }
                return errorCode;
            }
        }
    }
}
