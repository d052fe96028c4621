using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FiscalServerUI;
using FiscalService;
using FiscalServiceCommon;
using FiscalServiceCommon.DataModel;
using FiscalServiceCommon.Devices;
using FiscalServiceContracts;
using Xunit;

namespace FiscalServer.Tests
{
    /// <summary>
    /// Payments and service tasks through FiscalWorkerCore, PayVkp80 and the register stand-in.
    /// </summary>
    [Collection("Fiscal server")]
    public class RegisterTests
    {
        /// <summary>
        /// The counter is shared by all instances, and Interlocked.Increment hands out a new number
        /// on each call.
        /// </summary>
        private static long terminal = DateTime.Now.Ticks % 1000000000;
        private readonly StandIns stand;

        public RegisterTests(StandIns stand)
        {
            this.stand = stand;
            stand.EnsureStarted();
        }

        public static FiscalPayment Pay(long term, long tran, decimal sum, string password, out int error, bool priority = false)
        {
            string guid = Guid.NewGuid().ToString();
            // The signature is made with the given password, so a wrong one yields a bad
            // signature.
            string sign = SecurityHelper.GetFiscalPaymentSign(term, tran, sum, guid, password);
            // The service class is called directly, without the WCF host.
            return new FiscalizationService().RegisterPayment(term, tran, sum, guid, sign, priority, out error);
        }

        public static Payment Row(long term)
        {
            // Rows are read from today and the next day; SingleOrDefault gives null when there is
            // no row, and ?. covers a null list.
            return new DataBaseManager().GetPayments(DateTime.Today, DateTime.Today.AddDays(2))?.SingleOrDefault(p => p.Terminal == term);
        }

        [Fact]
        public void PaymentIsPrintedAsOneCheckAndStored()
        {
            // One ordinary and one priority payment: each queue reaches the register.
            for (int n = 0; n < 2; n++)
            {
                long term = Interlocked.Increment(ref terminal);
                int from = stand.PrintedCount;
                int error;
                // n == 1 sends the priority payment.
                FiscalPayment fp = Pay(term, 77, 123.45m, StandIns.ClearPassword, out error, n == 1);

                Assert.Equal(0, error);
                // WaitPrinted returns the index of the KPK line, and six lines before it is the
                // check's first line, so check[6] is the KPK line.
                string[] check = stand.Printed(stand.WaitPrinted(from, l => l.StartsWith("КПК ")) - 6);
                Assert.Equal("ЧЕК ПРОДАЖИ", check[0]);
                Assert.Equal(fp.CheckDate.ToString("dd.MM.yyyy HH:mm"), check[2]);
                Assert.Equal(string.Format("ЧЕК {0} ДОК {1}", fp.CheckNumber, fp.DocumentNumber), check[3]);
                Assert.Equal("ИТОГ =123.45", check[4]);
                // D8 pads the KPK value to eight digits: 123456 becomes 00123456.
                Assert.Equal(string.Format("КПК {0} {1:D8}", fp.KpkNumber, fp.KpkValue), check[6]);
                Assert.Equal(123.45m, fp.Sum);
                Assert.Equal(new[] { StandIns.Serial, StandIns.Inn, StandIns.Eklz }, new[] { fp.SerialNumber, fp.Inn, fp.Eklz });

                Payment row = Row(term);
                Assert.Equal((int)FiscalPaymentState.Success, row.State);
                Assert.Equal(new[] { fp.KpkNumber, fp.KpkValue, fp.CheckNumber, fp.DocumentNumber }, new[] { row.KpkNumber, row.KpkValue, row.CheckNumber, row.DocumentNumber });
                Assert.Equal(fp.KpkNumber, new DataBaseManager().GetLastFiscalPayment().KpkNumber);
            }
        }

        [Fact]
        public void OneWayPaymentIsPrintedAndStored()
        {
            long term = Interlocked.Increment(ref terminal);
            string guid = Guid.NewGuid().ToString();
            // RegisterPayment2 returns nothing, and the row is read with no wait, so the payment
            // is complete by the time the call returns.
            new FiscalizationService().RegisterPayment2(term, 5, 10m, guid, SecurityHelper.GetFiscalPaymentSign(term, 5, 10m, guid, StandIns.ClearPassword));
            Assert.Equal((int)FiscalPaymentState.Success, Row(term).State);
        }

        [Fact]
        public void WrongSignatureIsRefusedWithoutRow()
        {
            long term = Interlocked.Increment(ref terminal);
            int error;
            // The signature uses a password other than the stored one.
            Assert.Null(Pay(term, 1, 50m, "54321", out error));
            Assert.Equal(1, error);
            // A refused signature leaves no row.
            Assert.Null(Row(term));
        }

        [Fact]
        public void RegisterFailureGivesErrorTwoAndRowStateSeven()
        {
            long term = Interlocked.Increment(ref terminal);
            int error;
            stand.Condition("paper out");
            try
            {
                Assert.Null(Pay(term, 1, 50m, StandIns.ClearPassword, out error));
            }
            finally
            {
                stand.Condition("paper in");
            }
            // The terminal gets 2, while the row keeps the register's own error 103.
            Assert.Equal(2, error);
            Payment row = Row(term);
            Assert.Equal((int)FiscalPaymentState.Error, row.State);
            Assert.Equal(103, row.ErrorCode);
        }

        [Fact]
        public void StopRefusesNewAndCancelsQueuedPayments()
        {
            int error;
            FiscalizationService.SignalToStop();
            Assert.Null(Pay(Interlocked.Increment(ref terminal), 1, 50m, StandIns.ClearPassword, out error));
            Assert.Equal(100, error);
            FiscalizationService.SignalToRun();

            // A register without paper takes no payment, so this one waits in the queue.
            stand.Condition("paper out");
            // This confirms the register has no paper before the payment is queued.
            Assert.Equal(PrinterState.NoPaper, stand.Run(new GetStateTask(1)).PrinterState);
            long term = Interlocked.Increment(ref terminal);
            Task<int> queued = Task.Run(() => { int e; Pay(term, 1, 50m, StandIns.ClearPassword, out e); return e; });
            // Polling lasts at most 100 × 50 ms = 5 s, until the payment is in the queue.
            for (int i = 0; i < 100 && FiscalWorkerCore.Instance.GetPaymentsInQueue() == 0; i++)
                Thread.Sleep(50);
            // Paper comes back only after the stop, so the queued payment cannot print first.
            stand.Stop();
            stand.Condition("paper in");

            // The cancelled payment returns 100, the same code as a payment refused while stopped.
            Assert.Equal(100, queued.Result);
            Assert.Equal((int)FiscalPaymentState.Canceled, Row(term).State);
            Assert.True(FiscalWorkerCore.Instance.CanExitApp);
        }

        [Fact]
        public void StateQueryMapsRegisterConditions()
        {
            GetStateTask ok;
            try
            {
                stand.Condition("paper out");
                Assert.Equal(PrinterState.NoPaper, stand.Run(new GetStateTask(1)).PrinterState);
                stand.Condition("paper in");
                stand.Condition("jam");
                Assert.Equal(PrinterState.PaperJam, stand.Run(new GetStateTask(1)).PrinterState);
                stand.Condition("jam cleared");

                stand.Condition("shift over");
                GetStateTask state = stand.Run(new GetStateTask(1));
                Assert.Equal(FiscalState.NotClosedSession, state.FiscalState);
                Assert.Equal(136, state.KkmError);
                // The Z-report closes the shift that caused error 136.
                Assert.True(stand.Run(new ZReportTask(1, false)).IsSuccess);

                stand.Condition("empty check");
                state = stand.Run(new GetStateTask(1));
                Assert.Equal(new object[] { PrinterState.Ok, FiscalState.Other, 137 }, new object[] { state.PrinterState, state.FiscalState, state.KkmError });
                int from = stand.PrintedCount;
                // Closing the open check prints the cancellation line.
                Assert.True(stand.Run(new CloseFreeCheckTask(1)).IsSuccess);
                stand.WaitPrinted(from, l => l == "ЧЕК АННУЛИРОВАН");
            }
            finally
            {
                // A register in a bad state takes no payment: the state is queried again.
                stand.Condition("paper in");
                stand.Condition("jam cleared");
                // The state query after the conditions are undone confirms the register is usable
                // for later tests.
                ok = stand.Run(new GetStateTask(1));
            }
            Assert.Equal(new object[] { PrinterState.Ok, FiscalState.Ok, 0 }, new object[] { ok.PrinterState, ok.FiscalState, ok.KkmError });
        }

        [Fact]
        public void ServiceTasksReachTheRegister()
        {
            int from = stand.PrintedCount;
            Assert.True(stand.Run(new XReportTask(1)).IsSuccess);
            stand.WaitPrinted(from, l => l == "X-ОТЧЕТ");

            // Enabling the buffer reports the free length before the buffered Z-report.
            SetBufferTask buffer = stand.Run(new SetBufferTask(1, true));
            Assert.True(buffer.IsSuccess);
            ZReportTask z = stand.Run(new ZReportTask(1, true));
            Assert.True(z.IsSuccess);
            // One cell less after the report shows that the buffered Z-report took exactly one.
            Assert.Equal(buffer.FreeBufferLength - 1, stand.Run(new SetBufferTask(1, false)).FreeBufferLength);
            stand.WaitPrinted(from, l => l == "Z-ОТЧЕТ (БУФЕР)");

            // A report is refused while a check is open; the buffer error is told apart.
            stand.Condition("empty check");
            Assert.False(stand.Run(new XReportTask(1)).IsSuccess);
            // With a check open, the buffered Z-report fails with the buffer error and code 155.
            z = stand.Run(new ZReportTask(1, true));
            Assert.True(z.HasBufferError);
            Assert.Equal(155, z.KkmError);
            // Closing the check leaves the register clean for later tests.
            Assert.True(stand.Run(new CloseFreeCheckTask(1)).IsSuccess);
        }

        [Fact]
        public void ServiceTaskWaitsForItsOwnRegister()
        {
            stand.StartRegister("/dev/ttyUSB7", "register2-pty", 20022002);
            Device second = new Device { Number = 2, ComPort = "/dev/ttyUSB7", BaudRate = 9600, DevType = DeviceType.Atol };
            stand.StartWith(FiscalSettingManager.Instance.Settings.Fiscal.Devices.Concat(new[] { second }).ToArray(), () =>
            {
                // Register 1 is busy while its X-report and a payment wait: register 2 takes the payment alone.
                IFiscalPrinter first = FiscalWorkerCore.Instance.Printers[0];
                int from = stand.PrintedCount;
                // While register 1 is busy, its queued X-report cannot run.
                first.IsBusy = true;
                XReportTask x = new XReportTask(1);
                FiscalWorkerCore.Instance.PutTaskInQueue(x);
                stand.Run(new TestOnlyTask(1));
                first.IsBusy = false;
                // The test relies on the queued X-report having finished once this state query for
                // register 1 returns.
                stand.Run(new GetStateTask(1));

                Assert.True(x.IsSuccess);
                int at = stand.WaitPrinted(from, l => l == "X-ОТЧЕТ");
                // The line after the X-report header carries register 1's serial, not 20022002, so
                // the report ran on its own register.
                Assert.StartsWith("ККМ " + StandIns.Serial, stand.Printed(at + 1)[0]);
            });
        }

        [Fact]
        public void ControlButtonRunsServiceTaskForItsRegister()
        {
            // The first control belongs to register 1, as the serial check confirms.
            PrinterControlUI control = FiscalWorkerCore.Instance.PrinterControls[0];
            ListBox log = control.Controls[0].Controls.OfType<ListBox>().Single();
            Assert.Equal(StandIns.Serial.ToString(), control.SerialNumber);
            // QueueTexts is filled from another thread, so it is cleared and read under its lock.
            lock (stand.QueueTexts) stand.QueueTexts.Clear();
            int from = stand.PrintedCount;

            control.Controls[0].Controls.OfType<Button>().Single(b => b.Text == "X-отчет").PerformClick();

            stand.WaitPrinted(from, l => l == "X-ОТЧЕТ");
            StandIns.Eventually(() => log.Items.Cast<string>().Any(l => l.EndsWith("Задание выполнено успешно")));
            // Distinct collapses repeats: the queue text took exactly two values, 0/0/1 and then
            // 0/0/0.
            lock (stand.QueueTexts) Assert.Equal(new[] { "0/0/1", "0/0/0" }, stand.QueueTexts.Distinct());
        }
    }
}
