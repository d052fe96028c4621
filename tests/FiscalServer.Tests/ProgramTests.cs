/*
 * Drives the program as its user would: start-up through App with given devices, the settings and
 * centre checks, the service timer, and the main form's start and stop. Waits on register output
 * take PrintedCount before the action, so lines printed earlier cannot satisfy them. Tests that
 * change shared settings put them back in finally blocks. The last test stops the fixture's
 * service and starts one of its own through MainForm.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using FiscalHost;
using FiscalServerUI;
using FiscalService;
using FiscalServiceCommon;
using FiscalServiceCommon.Devices;
using FiscalServiceContracts;
using Xunit;

namespace FiscalServer.Tests
{
    /// <summary>
    /// The program's start through App and the main form, the service timer and the stop.
    /// </summary>
    [Collection("Fiscal server")]
    public class ProgramTests
    {
        private readonly StandIns stand;

        public ProgramTests(StandIns stand)
        {
            this.stand = stand;
        }

        private string LastUserMessage
        {
            // This is the newest message in the user log; it throws if the log is empty.
            get { return (string)stand.UserLog.Items[stand.UserLog.Items.Count - 1]; }
        }

        [Fact]
        public void StartSequencePassesAndShowsTheRegister()
        {
            // A device of a type with no driver stands first: its empty slot is passed over.
            stand.StartWith(new[]
            {
                new Device { Number = 2, ComPort = StandIns.Port, BaudRate = 9600, DevType = DeviceType.Shtrich },
                new Device { Number = 1, ComPort = StandIns.Port, BaudRate = 9600, DevType = DeviceType.Atol, LastZReportDate = DateTime.Now }
            }, () =>
            {
                stand.App.VisualizePrinters();

                // Single proves that only one control was made, none for the Shtrich device.
                PrinterControlUI control = (PrinterControlUI)stand.App.ParentPanel.Controls.Cast<Control>().Single();
                Assert.Equal("PayKiosk VKP-80", control.DeviceName);
                Assert.Equal("2.5", control.Soft);
                Assert.Equal(StandIns.Serial.ToString(), control.SerialNumber);
                Assert.Equal(StandIns.Eklz.ToString(), control.Eklz);
                Assert.True(control.IsConnected && control.IsFiscal && control.IsServiceButtonEnabled);

                // The service timer's cycle shows the register's state and pings the centre.
                int from = stand.PrintedCount;
                stand.App.StartServiceTimer();
                stand.WaitPrinted(from, l => l == "  ФР #1: PayKiosk VKP-80, serial 10031003, printer state 0, fiscal state 0");
                StandIns.Eventually(() => control.State == "OK");
                // The date is pushed to register 1's control.
                FiscalWorkerCore.Instance.SetZReportUI(1, DateTime.Today);
                Assert.Equal(DateTime.Today, control.LastZReportDate);
            });
        }

        [Fact]
        public void MissingPortStopsCheckSettings()
        {
            Device dev = FiscalSettingManager.Instance.GetDeviceByNumber(1);
            dev.ComPort = "/dev/ttyUSB77";
            try
            {
                // The port path does not exist on the system, so the check fails.
                Assert.False(stand.App.CheckSettings());
            }
            finally
            {
                // The real port goes back before the message is checked, so later tests see
                // working settings.
                dev.ComPort = StandIns.Port;
            }
            Assert.EndsWith(">> Настройки портов не соответствуют физическим портам в системе", LastUserMessage);
            // With the real port back, the same check passes.
            Assert.True(stand.App.CheckSettings());
        }

        [Fact]
        public void WrongPasswordFailsTestKitConnectionWithTheCentresAnswer()
        {
            Credential cred = FiscalSettingManager.Instance.Settings.Credential;
            string password = cred.Password;
            // The stored password is an MD5 digest, so the digest of another password makes the
            // centre refuse.
            cred.Password = SecurityHelper.Get_MD5("54321");
            try
            {
                Assert.False(MainForm.WithoutSynchronizationContext(stand.App.TestKitConnection));
            }
            finally
            {
                cred.Password = password;
            }
            Assert.EndsWith(">> Ошибка. Неверные учетные данные сервера", LastUserMessage);
        }

        [Fact]
        public void MainFormStartsServesReportsAndStops()
        {
            // The fixture's service is stopped so the form's StartService runs the only instance.
            stand.Stop();
            int from = stand.PrintedCount;
            using (MainForm form = new MainForm())
            {
                form.StartService();
                ListBox log = form.Controls.OfType<ListBox>().Single();
                Assert.EndsWith("Сервис запущен", (string)log.Items[log.Items.Count - 1]);
                PrinterControlUI control = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<PrinterControlUI>().Single();

                // The service timer's first cycle: state, ping with the register's info, scheduled Z-report.
                stand.WaitPrinted(from, l => l.StartsWith("Ping: server 1001, state 1,"));
                stand.WaitPrinted(from, l => l == "  ФР #1: PayKiosk VKP-80, serial 10031003, printer state 0, fiscal state 0");
                stand.WaitPrinted(from, l => l == "Z-ОТЧЕТ (БУФЕР)");
                StandIns.Eventually(() => control.LastZReportDate.Date == DateTime.Today);
                Assert.Equal("OK", control.State);
                // The Z-report date was saved to settings.xml in yyyy-MM-dd form.
                Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd"), File.ReadAllText(Path.Combine(StandIns.Dir, "settings.xml")));
                Assert.Contains(new DataBaseManager().GetZReports(), z => z.SerialNumber == StandIns.Serial && z.ReportDate.Date == DateTime.Today);

                // A terminal's payment through the client library and the hosted service.
                long term = DateTime.Now.Ticks % 1000000000 + 2000000000;
                string guid = Guid.NewGuid().ToString();
                int error = -1;
                FiscalPayment fp;
                // The terminal calls from a thread of its own, away from the form's synchronization context.
                fp = Task.Run(() =>
                {
                    // "FiscalService" names the client endpoint, so this call goes through the
                    // hosted service rather than a direct object.
                    using (FiscalServiceClient client = new FiscalServiceClient("FiscalService"))
                        return client.RegisterPayment(term, 9, 7.5m, guid, SecurityHelper.GetFiscalPaymentSign(term, 9, 7.5m, guid, StandIns.ClearPassword), true, out error);
                }).Result;
                Assert.Equal(0, error);
                Assert.Equal(7.5m, fp.Sum);
                // The row stored for this terminal carries the same KPK number the terminal got.
                Assert.Equal(fp.KpkNumber, RegisterTests.Row(term).KpkNumber);

                form.StopService();
                // After StopService nothing holds the application open.
                Assert.True(FiscalWorkerCore.Instance.CanExitApp);
                // A direct call is refused with 100, the same code as after SignalToStop.
                Assert.Null(RegisterTests.Pay(term + 1, 1, 1m, StandIns.ClearPassword, out error));
                Assert.Equal(100, error);
                // The host is closed, so the client cannot reach the endpoint.
                Assert.ThrowsAny<CommunicationException>(() => new FiscalServiceClient("FiscalService").RegisterPayment(term, 10, 1m, guid, "", false, out error));
            }
        }
    }
}
