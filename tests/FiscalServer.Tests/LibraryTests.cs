using System;
using System.IO;
using System.Linq;
using FiscalService;
using FiscalServiceCommon;
using FiscalServiceCommon.DataModel;
using FiscalServiceCommon.Devices;
using FiscalServiceContracts;
using Xunit;

namespace FiscalServer.Tests
{
    /// <summary>
    /// The library calls around the jobs: database, signatures, settings, conversions, logs.
    /// </summary>
    [Collection("Fiscal server")]
    public class LibraryTests
    {
        private readonly DataBaseManager db = new DataBaseManager();

        public LibraryTests(StandIns stand)
        {
            Assert.True(stand.App.CheckDataBaseEngine());
        }

        [Fact]
        public void DatabaseHasItsTablesOnce()
        {
            Assert.True(File.Exists(Path.Combine(StandIns.Dir, "db", "FiscalBase.db")));
            Assert.True(db.CheckDataBase());
            // The tables already exist, so creating them again reports false.
            Assert.False(db.CreateTables());
        }

        [Fact]
        public void PaymentIsAcceptedOnceUpdatedAndReadBack()
        {
            // The terminal falls between 900000000 and 900099999 and changes with the clock, so
            // the row is new in a database kept from earlier runs.
            long term = 900000000 + DateTime.Now.Ticks % 100000;
            DateTime at = DateTime.Now;
            long id;
            Assert.True(db.PaymentAccept(term, 3, at, 12.5m, out id));
            Assert.True(id > 0);
            // A second accept for the same terminal and transaction is refused, and the id comes
            // back as -1.
            Assert.False(db.PaymentAccept(term, 3, at, 99m, out id));
            Assert.Equal(-1, id);

            FiscalPayment fp = new FiscalPayment { CheckDate = at.Date.AddHours(10), CheckNumber = 4, DocumentNumber = 9, KpkNumber = 11, KpkValue = 123456, Inn = 7701, Eklz = 55, SerialNumber = 42, Sum = 12.5m };
            Assert.True(db.PaymentUpdate(term, 3, FiscalPaymentState.Success, 0, fp));

            Payment row = db.GetPayments(at.Date, at.Date.AddDays(1)).Single(p => p.Terminal == term);
            // The order is transaction, then the check fields written by PaymentUpdate.
            Assert.Equal(new long[] { 3, 4, 9, 11, 123456, 7701, 55, 42 }, new[] { row.Transaction, row.CheckNumber, row.DocumentNumber, row.KpkNumber, row.KpkValue, row.Inn, row.Eklz, row.SerialNumber });
            Assert.Equal(12.5m, row.Sum);
            Assert.Equal(fp.CheckDate, row.CheckDate);
            // 1 is how the Success state is stored.
            Assert.Equal(1, row.State);
            Assert.Equal(row.Id, db.GetLastFiscalPayment().Id);

            // The date range is half-open, and a payment in another state is not the last fiscal one.
            int total, later;
            // The first range runs from midnight to one second past the payment, so it includes
            // the payment.
            Assert.True(db.GetTotalPayments(at.Date, at.AddSeconds(1), out total));
            Assert.True(db.GetTotalPayments(at.AddSeconds(1), at.AddDays(1), out later));
            Assert.True(total >= 1);
            Assert.Equal(0, later);
            Assert.True(db.PaymentAccept(term, 4, at, 1m, out id));
            // This overload records only the state and error code 103, and the row does not become
            // the last fiscal payment.
            Assert.True(db.PaymentUpdate(term, 4, FiscalPaymentState.Error, 103));
            Assert.Equal(row.Id, db.GetLastFiscalPayment().Id);
        }

        [Fact]
        public void ZReportRowIsReadBack()
        {
            DateTime at = new DateTime(2026, 3, 4, 23, 1, 0);
            Assert.True(db.ZReportAccept(777001, at, 17));
            // The row is found by its serial number.
            ZReport z = db.GetZReports().Single(r => r.SerialNumber == 777001);
            Assert.Equal(at, z.ReportDate);
            Assert.Equal(17, z.CellsFree);
        }

        [Fact]
        public void TerminalSignatureVerifiesWithStoredPasswordOnly()
        {
            string md5 = SecurityHelper.Get_MD5(StandIns.ClearPassword);
            // The digest is 32 uppercase hex digits.
            Assert.Equal("827CCB0EEA8A706C4C34A16891F84E7B", md5);
            string guid = Guid.NewGuid().ToString();
            string sign = SecurityHelper.GetFiscalPaymentSign(17, 42, 100.5m, guid, StandIns.ClearPassword);
            // A signature made with the clear password verifies against its MD5 digest, so the
            // verifier needs only the stored digest.
            Assert.True(SecurityHelper.VerifyFiscalPaymentSign(17, 42, 100.5m, guid, md5, sign));
            // Changing the sum, the guid or giving no signature each make verification fail.
            Assert.False(SecurityHelper.VerifyFiscalPaymentSign(17, 42, 100.6m, guid, md5, sign));
            Assert.False(SecurityHelper.VerifyFiscalPaymentSign(17, 42, 100.5m, Guid.NewGuid().ToString(), md5, sign));
            Assert.False(SecurityHelper.VerifyFiscalPaymentSign(17, 42, 100.5m, guid, md5, null));
        }

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            FiscalSettingManager manager = FiscalSettingManager.Instance;
            // The file's text is kept so the finally block can write it back whatever fails.
            string original = File.ReadAllText(Path.Combine(StandIns.Dir, "settings.xml"));
            try
            {
                Device dev = manager.GetDeviceByNumber(1);
                Assert.Equal(StandIns.Port, dev.ComPort);
                Assert.Equal(DeviceType.Atol, dev.DevType);
                Assert.Null(manager.GetDeviceByNumber(2));
                dev.LastZReportDate = new DateTime(2026, 5, 6, 23, 0, 0);
                manager.SaveSettings();
                // With the in-memory date cleared, the date seen after RestoreSettings can only
                // come from the file.
                dev.LastZReportDate = DateTime.MinValue;

                manager.RestoreSettings();
                Assert.Equal(new DateTime(2026, 5, 6, 23, 0, 0), manager.GetDeviceByNumber(1).LastZReportDate);
                Assert.Equal(StandIns.ServerId, manager.Settings.Credential.ServerId);

                // A save that fails part way leaves the file as it was.
                manager.GetDeviceByNumber(1).DevType = (DeviceType)5;
                manager.SaveSettings();
                manager.RestoreSettings();
                Assert.Equal(DeviceType.Atol, manager.GetDeviceByNumber(1).DevType);

                // After InitEmpty the device list is empty, so the lookup returns null.
                manager.InitEmpty();
                Assert.Empty(manager.Settings.Fiscal.Devices);
                Assert.Null(manager.GetDeviceByNumber(1));
            }
            finally
            {
                File.WriteAllText(Path.Combine(StandIns.Dir, "settings.xml"), original);
                // Reloading puts the shared singleton back in step with the restored file.
                manager.RestoreSettings();
            }
        }

        [Fact]
        public void FiscalHelperConvertsBcdAndText()
        {
            // Two decimal digits go in each byte, with two fraction digits in the last: 1234.56
            // gives 00 00 12 34 56.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x12, 0x34, 0x56 }, FiscalHelper.DecimalToBcd(1234.56m));
            Assert.Equal(1234.56m, FiscalHelper.BcdToDecimal(FiscalHelper.DecimalToBcd(1234.56m)));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, FiscalHelper.LongToBcd(12345678));
            Assert.Equal(12345678, FiscalHelper.BcdToLong(FiscalHelper.LongToBcd(12345678)));
            // Empty input yields -1.
            Assert.Equal(-1, FiscalHelper.BcdToLong(new byte[0]));
            // 100000000.00 has eleven digits, one more than five BCD bytes hold, so 99999999.99 is
            // the largest amount.
            Assert.Throws<ArgumentOutOfRangeException>(() => FiscalHelper.DecimalToBcd(100000000m));
            // The byte at index 0 is skipped, and the register's single-byte Cyrillic codes become
            // text.
            Assert.Equal("ККМ", FiscalHelper.ExtractString(new byte[] { 0x20, 0x8A, 0x8A, 0x8C }, 1, 4));
        }

        [Fact]
        public void LogsAreWrittenAndArchivedPastTheirSize()
        {
            string logs = Path.Combine(StandIns.Dir, "Logs");
            // The day log is named dd-MM-yyyy.log.
            string day = Path.Combine(logs, DateTime.Now.ToString("dd-MM-yyyy") + ".log");
            Log.AddMessageToLog("проверка лога");
            // Read with the logger's writes allowed, so that none of them is refused meanwhile.
            StandIns.Eventually(() =>
            {
                using (StreamReader r = new StreamReader(new FileStream(day, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                    return r.ReadToEnd().Contains("проверка лога");
            });

            // "yyy" gives the year with at least three digits, so 5 March 2026 gives
            // servicethread_05032026.log.
            string archive = Path.Combine(logs, "History", string.Format("servicethread_{0:ddMMyyy}.log", DateTime.Now));
            // Deleting first ensures that the length checked belongs to this run's archive.
            File.Delete(archive);
            File.WriteAllBytes(Path.Combine(logs, "servicethread.log"), new byte[4 * 1024 * 1024]);
            Logger.ArchiveLogs();
            // The whole 4194304 bytes reach the archive.
            Assert.Equal(4 * 1024 * 1024, new FileInfo(archive).Length);
        }
    }
}
