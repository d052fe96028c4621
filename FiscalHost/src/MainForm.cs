/*
 * Hosts the fiscal server in a window and starts and stops it. The constructor builds the layout
 * and hands the log list, the register panel and the status strip to App, which fills them.
 * StartService runs a fixed list of App checks and setup steps, then opens a WCF ServiceHost for
 * FiscalizationService. Any step that returns false ends in StopService, which the Stop button and
 * closing the window also run. The host field is non-null only from a successful Open until
 * StopService clears it.
 */
using System;
using System.Drawing;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using FiscalService;
using FiscalServiceCommon;

namespace FiscalHost
{
    /// <summary>
    /// Главное окно: лог приложения, панели ФР, очередь заданий в строке состояния,
    /// запуск и остановка сервиса.
    /// </summary>
    public class MainForm : Form
    {
        private readonly App app = new App();
        private readonly Button startButton = new Button() { Text = "Старт", Location = new Point(8, 8) };
        private readonly Button stopButton = new Button() { Text = "Стоп", Location = new Point(90, 8), Enabled = false };
        private ServiceHost host;

        public MainForm()
        {
            Text = "Фискальный сервер";
            ClientSize = new Size(680, 600);

            ListBox logListBox = new ListBox() { Dock = DockStyle.Bottom, Height = 180 };
            FlowLayoutPanel printersPanel = new FlowLayoutPanel() { Dock = DockStyle.Fill, AutoScroll = true };
            Panel buttonsPanel = new Panel() { Dock = DockStyle.Top, Height = 40 };
            StatusStrip statusStrip = new StatusStrip();
            statusStrip.Items.Add(new ToolStripStatusLabel("Очередь (приоритетные/обычные/сервисные):"));
            statusStrip.Items.Add(new ToolStripStatusLabel("0/0/0"));

            buttonsPanel.Controls.AddRange(new Control[] { startButton, stopButton });
            // Windows Forms docks in reverse z-order, and the first control added is frontmost. So
            // the Fill panel, added first, gets only the space left after the bottom log, the top
            // button bar and the status strip are docked.
            Controls.AddRange(new Control[] { printersPanel, logListBox, buttonsPanel, statusStrip });

            app.LoggingListBox = logListBox;
            app.ParentPanel = printersPanel;
            app.TotalStatusStrip = statusStrip;

            startButton.Click += (s, e) => StartService();
            stopButton.Click += (s, e) => StopService();
            // Closing always stops the service first, then is cancelled while App.CanExitApp is
            // false, so the window can stay open with the service already stopped.
            FormClosing += (s, e) =>
            {
                StopService();
                e.Cancel = !app.CanExitApp;
            };
        }

        /// <summary>
        /// Шаги запуска по порядку; первый неуспешный шаг прерывает запуск.
        /// </summary>
        public void StartService()
        {
            // Start stays disabled for the whole run, so a second click cannot start the sequence
            // twice. Stop is enabled only after every step has returned true, and StopService
            // enables Start again on failure.
            startButton.Enabled = false;
            // The endpoint is opened last, so payment calls are accepted only after every earlier
            // step has returned true; the display step always reports success.
            Tuple<string, Func<bool>>[] steps =
            {
                Tuple.Create<string, Func<bool>>("Проверка локальной БД", app.CheckDataBaseEngine),
                Tuple.Create<string, Func<bool>>("Проверка настроек", app.CheckSettings),
                Tuple.Create<string, Func<bool>>("Проверка связи с сервером ПЦ", () => WithoutSynchronizationContext(app.TestKitConnection)),
                Tuple.Create<string, Func<bool>>("Инициализация ФР", app.InitPrinters),
                Tuple.Create<string, Func<bool>>("Отображение ФР", () => { app.VisualizePrinters(); return true; }),
                Tuple.Create<string, Func<bool>>("Запуск рабочих потоков", app.RunWorkThreads),
                Tuple.Create<string, Func<bool>>("Запуск службы регистрации платежей", OpenServiceHost)
            };
            foreach (Tuple<string, Func<bool>> step in steps)
            {
                app.CustomText(step.Item1);
                if (step.Item2() == false)
                {
                    app.CustomText("Запуск прерван");
                    StopService();
                    return;
                }
            }
            app.StartServiceTimer();
            app.CustomText("Сервис запущен");
            stopButton.Enabled = true;
        }

        /// <summary>
        /// Mono's HTTP client may go on with a call on the synchronization context of the calling
        /// thread, which the form's thread cannot serve while it waits for that call: the call is
        /// made without one.
        /// </summary>
        public static bool WithoutSynchronizationContext(Func<bool> call)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return call();
            }
            finally
            {
                // The previous context is restored in finally, so the form's thread gets it back
                // even when the call throws.
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        private bool OpenServiceHost()
        {
            try
            {
                FiscalizationService.SignalToRun();
                host = new ServiceHost(typeof(FiscalizationService));
                host.Open();
                return true;
            }
            catch (Exception ex)
            {
                Log.AddToExceptionLog("Ошибка запуска службы", ex);
                app.CustomText(">> Ошибка запуска службы: " + ex.Message);
                // Leaving host null makes a later StopService skip Close for a host that never
                // opened.
                host = null;
                return false;
            }
        }

        public void StopService()
        {
            // The stop signal, worker termination and timer stop run even when the service never
            // started, as after a failed first step; only the host part is guarded.
            FiscalizationService.SignalToStop();
            FiscalWorkerCore.Instance.CorrectTerminate();
            app.StopServiceTimer();
            if (host != null)
            {
                try
                {
                    // Close can throw, for example on a faulted host; Abort then tears the host
                    // down without a graceful close, and host is cleared either way.
                    host.Close();
                }
                catch
                {
                    host.Abort();
                }
                host = null;
                app.CustomText("Сервис остановлен");
            }
            startButton.Enabled = true;
            stopButton.Enabled = false;
        }
    }
}
