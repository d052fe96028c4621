/*
 * Builds and checks MD5 payment and ping signatures, and offers a SHA1 helper. A signature is the
 * uppercase hex MD5 of the joined uppercase hex MD5s of each field. GetFiscalPaymentSign hashes
 * the clear password itself. The verify and ping methods append an already hashed password. So a
 * verified signature matches only when pwd_md5 equals Get_MD5 of that same password.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace FiscalService
{
    public static class SecurityHelper
    {
        public static string Get_SHA1(string str)
        {

            string resulthash = "";

            try
            {
                SHA1 sha = SHA1.Create();
                ASCIIEncoding encoding = new ASCIIEncoding();
                // ASCII encoding turns any non-ASCII character into '?', so such strings can share
                // a hash.
                byte[] stream = encoding.GetBytes(str);
                sha.ComputeHash(stream);

                resulthash = Convert.ToBase64String(sha.Hash);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new plain Exception that carries only the message
                // text.
                string errormessage = "Error in HashCode : " + ex.Message;
                throw new Exception(errormessage);
            }

            return resulthash;

        }
        
        public static string Get_MD5(string input)
        {
            MD5 md5Hash = MD5.Create();

            // Encoding.Default depends on the runtime, so non-ASCII input may hash differently on
            // different hosts.
            byte[] data = md5Hash.ComputeHash(System.Text.Encoding.Default.GetBytes(input));

            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }



            // Each byte becomes two hex digits, giving 32 uppercase characters.
            return sBuilder.ToString().ToUpper();
        }
        public static string GetFiscalPaymentSign(long TerminalId, long Transaction,
            decimal sum, string guid, string pwd_clear)
        {
            // F2 uses the current culture, so 12.5 can format as "12,50"; the replace turns this
            // into "12.50".
            string suma = sum.ToString("F2").Replace(",", ".");
            string result = Get_MD5(Get_MD5(TerminalId.ToString()) + 
                                        Get_MD5(Transaction.ToString()) + 
                                        Get_MD5(guid) +
                                        Get_MD5(suma) +
                                        Get_MD5(pwd_clear));
            return result;
        }
        //Проверить подпись
        public static bool VerifyFiscalPaymentSign(long TerminalId, long Transaction,
            decimal sum, string guid, string pwd_md5, string auth)
        {
            string suma = sum.ToString("F2").Replace(",", ".");
            string our_sign = Get_MD5(Get_MD5(TerminalId.ToString()) + 
                                        Get_MD5(Transaction.ToString()) + 
                                        Get_MD5(guid) +
                                        Get_MD5(suma) +
                                        pwd_md5);
            return FixedTimeEquals(auth, our_sign);
        }
        private static bool FixedTimeEquals(string a, string b)
        {
            // When either side is null, they match only if both are null.
            if (a == null || b == null)
                return a == b;
            // Seeding diff with the length difference stops a prefix from matching; the loop
            // checks every shared position without exiting early.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }
        public static string GetPingSign(long ServerId, string person, string guid, string pwd_md5)
        {
            return Get_MD5(Get_MD5(ServerId.ToString()) + 
                           Get_MD5(person) + 
                           Get_MD5(guid) + pwd_md5);
        }
    }
}
