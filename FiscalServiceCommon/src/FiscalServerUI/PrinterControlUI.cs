/*
 * Builds one register's panel and keeps it current. The constructor lays out the label rows, a log
 * list and four buttons, and each button passes the panel's number and its action to
 * ServiceActionCallback. SetState, SetError, AddMessageToLog, ClearMessageLog and the
 * LastZReportDate setter post their work through OnOwnThread and may be called from any thread.
 * The other property setters write labels directly and need the control's own thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FiscalServerUI
{
    /// <summary>
    /// Сервисные действия, выдаваемые кнопками панели ФР
    /// </summary>
    public enum SeviceActions
    {
        ZReport,
        XReport,
        Beep,
        StopBeep
    }

    /// <summary>
    /// Панель фискального регистратора: данные устройства, состояние, лог рабочего потока
    /// и сервисные кнопки. The methods called from worker and timer threads are marshalled
    /// to the thread of the control.
    /// </summary>
    public class PrinterControlUI : UserControl
    {
        private readonly int number;
        private readonly Label deviceName, soft, serialNumber, eklz, portName, connected, fiscal,
                               initializationInfo, state, error, lastZReport;
        private readonly ListBox log = new ListBox();
        private readonly Button[] buttons;
        private bool isConnected, isFiscal;
        private DateTime lastZReportDate;

        public Action<int, SeviceActions> ServiceActionCallback { get; set; }

        public PrinterControlUI(int number)
        {
            this.number = number;
            this.Size = new Size(660, 255);

            GroupBox box = new GroupBox() { Text = "ФР #" + number, Dock = DockStyle.Fill };
            this.Controls.Add(box);

            int row = 0;
            Func<string, Label> field = caption =>
            {
                // row is captured and incremented on each call, so each field sits 17 px below the
                // one before, starting at y = 18. The eleventh field (row 10) lands at 18 + 170 =
                // 188, above the buttons at y = 215.
                int y = 18 + 17 * row++;
                box.Controls.Add(new Label() { Text = caption, Location = new Point(8, y), Size = new Size(115, 16) });
                Label value = new Label() { Location = new Point(125, y), Size = new Size(190, 16) };
                box.Controls.Add(value);
                return value;
            };
            deviceName = field("Устройство");
            soft = field("Версия ПО");
            serialNumber = field("Заводской номер");
            eklz = field("ЭКЛЗ");
            portName = field("Порт");
            connected = field("На связи");
            fiscal = field("Фискальный");
            initializationInfo = field("Инициализация");
            state = field("Состояние");
            error = field("Ошибка");
            lastZReport = field("Последний Z-отчет");

            log.Location = new Point(320, 18);
            log.Size = new Size(330, 190);
            box.Controls.Add(log);

            string[] captions = { "Z-отчет", "X-отчет", "Буфер ВКЛ", "Буфер ВЫКЛ" };
            // The captions and the actions pair by index, so the buttons "Буфер ВКЛ" and "Буфер
            // ВЫКЛ" send Beep and StopBeep; the callback gets the enum value, not the caption.
            SeviceActions[] actions = { SeviceActions.ZReport, SeviceActions.XReport, SeviceActions.Beep, SeviceActions.StopBeep };
            buttons = new Button[captions.Length];
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copied to a local because every iteration shares the for variable i; a lambda
                // reading actions[i] would see i = 4 at click time and fail.
                SeviceActions action = actions[i];
                // Buttons are 161 px apart, at x = 8, 169, 330 and 491, and stay disabled until
                // IsServiceButtonEnabled turns them on.
                buttons[i] = new Button() { Text = captions[i], Location = new Point(8 + 161 * i, 215), Size = new Size(156, 25), Enabled = false };
                buttons[i].Click += (s, e) => ServiceActionCallback?.Invoke(this.number, action);
                box.Controls.Add(buttons[i]);
            }
        }

        public string DeviceName { get { return deviceName.Text; } set { deviceName.Text = value; } }

        public string Soft { get { return soft.Text; } set { soft.Text = value; } }

        public string SerialNumber { get { return serialNumber.Text; } set { serialNumber.Text = value; } }

        public string Eklz { get { return eklz.Text; } set { eklz.Text = value; } }

        public string PortName { get { return portName.Text; } set { portName.Text = value; } }

        public string InitializationInfo { get { return initializationInfo.Text; } set { initializationInfo.Text = value; } }

        public string State { get { return state.Text; } set { state.Text = value; } }

        public bool IsConnected
        {
            get { return isConnected; }
            set { isConnected = value; connected.Text = value ? "да" : "нет"; }
        }

        public bool IsFiscal
        {
            get { return isFiscal; }
            set { isFiscal = value; fiscal.Text = value ? "да" : "нет"; }
        }

        public bool IsServiceButtonEnabled
        {
            // All buttons are switched together, so the first one stands for the rest.
            get { return buttons[0].Enabled; }
            set { foreach (Button b in buttons) b.Enabled = value; }
        }

        public DateTime LastZReportDate
        {
            get { return lastZReportDate; }
            set
            {
                lastZReportDate = value;
                // The field changes at once and the label later, on the UI thread;
                // DateTime.MinValue is shown as "-".
                OnOwnThread(() => lastZReport.Text = value == DateTime.MinValue ? "-" : value.ToString("dd.MM.yyyy HH:mm"));
            }
        }

        public void SetState(string message)
        {
            OnOwnThread(() => State = message);
        }

        public void SetError(string message)
        {
            OnOwnThread(() => error.Text = message);
        }

        public void AddMessageToLog(string message)
        {
            OnOwnThread(() =>
            {
                // Лог панели хранит не более 50 строк, как и лог приложения.
                if (log.Items.Count >= 50)
                    log.Items.RemoveAt(0);
                log.Items.Add(message);
                // Selecting the newest line scrolls the list so it stays visible.
                log.SelectedIndex = log.Items.Count - 1;
            });
        }

        public void ClearMessageLog()
        {
            OnOwnThread(() => log.Items.Clear());
        }

        private void OnOwnThread(Action action)
        {
            if (IsDisposed)
                return;
            // BeginInvoke posts without waiting, so a worker thread is never blocked by the UI.
            // After disposal, updates are dropped silently.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
    }
}
