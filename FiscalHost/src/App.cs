using System;
using System.Collections.Generic;
using System.Linq;
using FiscalService;
using System.Timers;
using FiscalServiceCommon.DataModel;
using FiscalServiceCommon.Devices;
using System.IO;
using System.Windows.Forms;
using FiscalServiceCommon;
using FiscalServiceCommon.FiscalCallbackService;
using System.Threading;

namespace FiscalHost
{
    public class App
    {
        #region User form fields and properties
        // Поля для связи с внешней пользовательской формой
        private ListBox listbox;
        public ListBox LoggingListBox 
        {
            get { return listbox; } 
            set { listbox = value; }  
        }

        private Control parentPanel;
        public Control ParentPanel
        {
            get { return parentPanel; }
            set { parentPanel = value; }
        }

        private StatusStrip totalStatusStrip;
        public StatusStrip TotalStatusStrip
        {
            get { return totalStatusStrip; }
            set { totalStatusStrip = value; }
        }
        #endregion

        // Метод подготовки к выводу сообщений в окно Лога пользователя
        private void SetUserInformation(string msg)
        {
            if (listbox != null)
            {
                // The listbox may be reached from the timer thread; the call is marshalled to the
                // UI thread and repeated there.
                if (listbox.InvokeRequired == true)
                {
                    Action<string> d = SetUserInformation;
                    listbox.Invoke(d, msg);
                    return;
                }
                // The user log holds at most 50 lines; the oldest is dropped before adding.
                if (listbox.Items.Count >= 50)
                    listbox.Items.RemoveAt(0);
                listbox.Items.Add(String.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, msg));
                listbox.SelectedIndex = listbox.Items.Count - 1;
            }
        }

        // Метод подготовки к выводу инфо о глобальной очереди заданий
        private void SetTotalQueueInformation(string message)
        {
            if(totalStatusStrip != null)
            {
                if (totalStatusStrip.InvokeRequired == true)
                {
                    SetTotalQueueDelegate d = SetTotalQueueInformation;
                    totalStatusStrip.Invoke(d, message);
                    return;
                }
                // Item index 1 of the status strip has to exist; it holds the global queue text.
                totalStatusStrip.Items[1].Text = message;
            }
        }

        /// <summary>
        /// Выводит текст в лог программы и в пользовательский лог WORK.txt
        /// </summary>
        /// <param name="text"></param>
        public void CustomText(string text, bool isLog = true)
        {
            SetUserInformation(text);
            
            if(isLog) Log.AddToProgrammerLog(text);
        }

        

        #region Sart tasks operations (запуск сервиса)

        /// <summary>
        /// Подготавливает движок БД SQLight для проведения операций
        /// </summary>
        /// <returns></returns>
        public bool CheckDataBaseEngine()
        {
            // при старте приложения проверяем наличие фаилов .def и .dll
            // и устраняем отстутствующие фаилы.

            // отсутствующий файл .def для sqlite3.dll
            string src = Path.Combine(Environment.CurrentDirectory, "sqlite3.def");
            string des = Path.Combine(Environment.SystemDirectory, "sqlite3.def");
            
            // Copied into the system directory only when absent there; an existing file is never
            // replaced, even if it differs from the local one.
            if (!File.Exists(des))
            {
                try
                {
                    // A copy failure is logged but does not return false; the next step still
                    // runs, and only a copy that reports success yet leaves no file stops startup.
                    File.Copy(src, des);
                    if (!File.Exists(des))
                    {   // Копия файла НЕ создана...
                        SetUserInformation(">> Не найден системный файл sqlite3.def");
                        return false;
                    }
                }
                catch(Exception ex)
                {
                    Log.AddToExceptionLog("Ошибка подготовки БД", ex);
                    SetUserInformation(">> Ошибка копирования файла sqlite3.def");
                }                
            }

            // отсутствующий файл sqlite3.dll
            src = Path.Combine(Environment.CurrentDirectory, "sqlite3.dll");
            des = Path.Combine(Environment.SystemDirectory, "sqlite3.dll");
            if (!File.Exists(des))
            {
                try
                {
                    File.Copy(src, des);
                    if (!File.Exists(des))
                    {   // Копия файла НЕ создана...
                        SetUserInformation(">> Не найден системный файл sqlite3.dll");
                        return false;
                    }
                }
                catch(Exception ex)
                {
                    Log.AddToExceptionLog("Ошибка подготовки БД", ex);
                    SetUserInformation(">> Ошибка копирования файла sqlite3.dll");
                }
            }

            // проверяет наличие файла локальной БД
            if (DataBaseManager.PrepareStorage() == false)
            {
                SetUserInformation(">> Ошибка подготовки файла локальной БД");
                return false;
            }

            // Проверка наличия структуры локальной БД и её создание при необходимости
            
            if (Db.CheckDataBase() == false)
            {
                // В локальной БД нет нужной структуры, создание структуры.
                if (Db.CreateTables() == false)
                {
                    SetUserInformation(">> Ошибка создания структуры локальной БД");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Проверка настроек приложения
        /// </summary>
        /// <returns></returns>
        public bool CheckSettings()
        {
            // Наличие настроек
            if (FiscalSettingManager.IsExistSettings == false)
            {
                SetUserInformation(">> Настройки приложения не заданы, необходимо задать их");
                return false;
            }
            // загрузка настроек
            if (FiscalSettingManager.Instance.Settings == null)
            {
                SetUserInformation(">> Файл с настройками не загружен или имеет неверный формат");
                return false;
            }

            // проверка учетных данных
            Credential cred = FiscalSettingManager.Instance.Settings.Credential;
            // ServerId 0, an empty login or an empty password are all treated as unset
            // credentials.
            if (cred == null || cred.ServerId == 0 || String.IsNullOrEmpty(cred.Login) || String.IsNullOrEmpty(cred.Password))
            {
                SetUserInformation(">> Данные для связи с сервером ПЦ заданы некорректно");
                return false;
            }

            // проверка подключенного оборудования
            Fiscal fiscal = FiscalSettingManager.Instance.Settings.Fiscal;
            if ((fiscal == null) || (fiscal.Devices == null) || (fiscal.Devices.Count() == 0))
            {
                SetUserInformation(">> Настройки фискальных регистраторов не заданы");
                return false;
            }

            string[] physPorts = null;
            try
            {
                physPorts = System.IO.Ports.SerialPort.GetPortNames();
                // Turns a null result into the same failure path as an exception from the port
                // query.
                if (physPorts == null) throw new ArgumentNullException();
            }
            catch
            {
                SetUserInformation(">> Ошибка определения портов в системе");
                return false;
            }
            foreach (Device dev in fiscal.Devices)
            {
                // Every configured COM port must exist exactly once among the system ports; one
                // missing port fails the whole check.
                if (physPorts.SingleOrDefault(p => p == dev.ComPort) == null)
                {
                    SetUserInformation(">> Настройки портов не соответствуют физическим портам в системе");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Тестирование соединения с сервером ПЦ
        /// </summary>
        /// <returns></returns>
        public bool TestKitConnection()
        {
            Credential cred = FiscalSettingManager.Instance.Settings.Credential;

            // A fresh GUID nonce makes every test request sign a different value.
            string nonce = Guid.NewGuid().ToString();
            string signature = SecurityHelper.GetPingSign(cred.ServerId, cred.Login, nonce, cred.Password);
            string message = String.Empty;

            if (ServerPinger.TestConnection(cred.ServerId, cred.Login, nonce, signature, cred.Password, out message) == false)
            {
                SetUserInformation(">> " + message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Инициализация ККМ и FiscalWorkerCore c синхронным связыванием последних
        /// </summary>
        /// <returns></returns>
        public bool InitPrinters()
        {
            Device[] devices = FiscalSettingManager.Instance.Settings.Fiscal.Devices;
            try
            {
                FiscalWorkerCore.Instance.Init(devices, false);
            }
            catch (Exception ex)
            {
                string msg = ">> Ошибка инициализации устройств";
                SetUserInformation(msg);
                Log.AddToExceptionLog(msg, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Заполняет UI контролами для ККМ
        /// </summary>
        public void VisualizePrinters()
        {
            // Clears the panel every time, so calling this again replaces the register controls
            // instead of duplicating them.
            ParentPanel.Controls.Clear();
            if (FiscalWorkerCore.Instance.PrinterControls != null)
            {
                ParentPanel.Controls.AddRange(FiscalWorkerCore.Instance.PrinterControls);
            }
        }

        /// <summary>
        /// Запуск рабочих потоков устройств
        /// </summary>
        /// <returns></returns>
        public bool RunWorkThreads()
        {
            Device[] devices = FiscalSettingManager.Instance.Settings.Fiscal.Devices;
            try
            {
                // Регистрируем CallBack метод отображения глобальной очереди
                FiscalWorkerCore.Instance.SetTotalQueueCallback = SetTotalQueueInformation;

                // Предотвращаем выход основного потока
                // до окончательного освобождения FiscalWorkerCore.
                FiscalWorkerCore.Instance.SetNotTerminate();
                // Запускаем рабочие потоки
                FiscalWorkerCore.Instance.RunThreads(devices);
            }
            catch (Exception ex)
            {
                string msg = ">> Ошибка запуска потоков устройств";
                SetUserInformation(msg);
                Log.AddToExceptionLog(msg, ex);
                return false;
            }
            return true;
        }

        public bool CanExitApp
        {
            get
            {
                return FiscalWorkerCore.Instance.CanExitApp;
            }
        }

        #endregion

        #region Service thead and tasks

        FiscalServiceCommon.DataBaseManager Db = new DataBaseManager();
        
        /// <summary>
        /// Сервисный фоновый таймер для еженощных задач
        /// снятие Z-отчетов и т.п.
        /// </summary>
        System.Threading.TimerCallback TCB_Main;
        System.Threading.Timer WorkTimer;
        
        /// <summary>
        /// Маркер, исключающий одновременный запуск
        /// двух и более тасков Timer Callback
        /// </summary>
        private bool IsWork;

        public App()
        {
            
        }

        /// <summary>
        /// Запуск сервисного таймера для
        /// проверки по расписанию задач
        /// </summary>
        public void StartServiceTimer()
        {
            // запускаем основной помощник таймер
            CreateTimers();
        }
        public void StopServiceTimer()
        {
            // выполняется по остановке сервиса
            // удаляем основной thread-таймер
            if (WorkTimer != null)
            {
                // Disposing stops further ticks; a callback already running still finishes.
                WorkTimer.Dispose();
                WorkTimer = null;
            }
        }


        /// <summary>
        /// Создает и запускает служебный таймер,
        /// обслуживающий дневные и ночные регламентные задачи
        /// запускается раз в минуту, первый запуск - через 2 секунды
        /// </summary>
        private void CreateTimers()
        {
            // First run 2 s after start, then every 60 s; the delegate is kept in a field
            // alongside the timer.
            TCB_Main = new System.Threading.TimerCallback(WorkCycle);
            int dueTime = 2000; 
            int period = 60000;
            
            WorkTimer = new System.Threading.Timer(TCB_Main, null, dueTime, period);
        }

        /// <summary>
        /// Сервисный метод, вызываемый по таймеру TCB_Main
        /// Выполняет проверку и исполнение сервисных задач
        /// Отправляет информацию на сервер
        /// </summary>
        /// <param name="state"></param>
        private void WorkCycle(object state)
        {
            string msg = String.Empty;

            // Only one WorkCycle runs at a time: the threading timer fires every 60 s on a pool
            // thread whether or not the previous callback finished, so a slow cycle (waiting on
            // register tasks) makes the next tick return here without doing anything.
            lock (lock_object)
            {
                if (IsWork == false)
                {
                    IsWork = true;
                } 
                else
                {
                    // Предыдущий поток еще не выполнил
                    // задания, выходим
                    return;
                }
            }

            try
            {
                // Counter starts at 0 and becomes 1 on the first tick, so with counter % 5 == 1
                // the ping goes out on ticks 1, 6, 11, … — the first one about 2 s after start,
                // then every 5 minutes.
                counter++;

                Logger.ArchiveLogs();

                // Обновляем данные по статусу каждого фиск-регистратора
                // и по статусу сервера
                srvInfo = new FiscalServerInfo()
                {
                    LastFiscalCheck = DateTime.MinValue,
                    PaymentsInQueue = 0,
                    PaymentsSuccessToday = 0,
                    PaymentsTotalToday = 0,
                    CommonServerState = 0    // All bad
                };

                // Определение последнего чека
                FiscalServiceCommon.DataModel.Payment p = Db.GetLastFiscalPayment();
                if (p != null)
                {
                    srvInfo.LastFiscalCheck = p.PaymentDate;
                }

                // Определение статусов оборудования
                if (FiscalWorkerCore.Instance.Printers != null && FiscalWorkerCore.Instance.Printers.Length > 0)
                {
                    // Готовим массив для передачи информации на сервер
                    int c = FiscalWorkerCore.Instance.Printers.Length;
                    fiscalInfo = new FiscalRegisterInfo[c];

                    for (int i = 0; i < c; i++)
                    {
                        fiscalInfo[i] = new FiscalRegisterInfo();

                        IFiscalPrinter fr = FiscalWorkerCore.Instance.Printers[i];

                        // Для устройства без драйвера слот пуст: как ФР не на связи
                        if (fr == null)
                        {
                            fiscalInfo[i].PrinterState = (int)PrinterState.Other;
                            fiscalInfo[i].FiscalState = (int)FiscalState.Other;
                            continue;
                        }

                        fiscalInfo[i].Number = fr.Number;

                        // Если устройство на связи, запрашиваем состояние
                        if (fr.IsConnected == true)
                        {
                            // обновляем аппаратный статус ККМ
                            fiscalInfo[i].SerialNumber = fr.SerialNumber;
                            fiscalInfo[i].Name = fr.DeviceName;

                            // Задание получения состояния
                            GetStateTask task = new GetStateTask(fr.Number);
                            DisplayServiceMessage(task.UserInfo, fr.Number);

                            // Выполняем задание по получению состояния и ждем его завершения
                            ExecuteTask(task);
                        
                            // Обновление текущего состояния фискализатора
                            fiscalInfo[i].PrinterState = (int)task.PrinterState;
                            fiscalInfo[i].FiscalState = (int)task.FiscalState;

                            GetMessageText(task, out msg);
                            FiscalWorkerCore.Instance.SetStateUI(fr.Number, msg);

                            // Проверка наличия 137 ошибки
                            if ((task.FiscalState == FiscalState.Other) &&
                                (task.PrinterState == PrinterState.Ok) &&
                                ((task.KkmError == 137) || (task.KkmError == 155)))
                            {
                                // Задание на закрытие неиспользуемого чека 137 ошибка
                                // необходимо закрыть, чтобы купоны далее печатались нормально.
                                CloseFreeCheckTask ct = new CloseFreeCheckTask(fr.Number);
                                DisplayServiceMessage(ct.UserInfo, fr.Number);
                                // Выполняем задание по закрытию документа и ждем его завершения
                                ExecuteTask(ct);
                            }
                        }
                        else
                        {
                            // ФР не на связи
                            fiscalInfo[i].SerialNumber = 0;
                            fiscalInfo[i].Name = String.Empty;
                            fiscalInfo[i].PrinterState = (int)PrinterState.Other;
                            fiscalInfo[i].FiscalState = (int)FiscalState.Other;
                        }

                        // Если хотябы у одного фиск-регистратора все хорошо
                        // СОСТОЯНИЕ совокупного сервера = РАБОТАЕТ

                        if (fr.PrinterState == PrinterState.Ok && fr.FiscalState == FiscalState.Ok)
                        {
                            srvInfo.CommonServerState = 1;    // A least one best
                        }
                    } // конец цикла перебора фиск-регистраторов
                } 
                else
                {
                    // With no registers the cycle stops here, so neither ping nor Z-reports run.
                    Log.AddToServiceThreadLog("Список устрйств пуст или неопределен");
                    return;
                }

                // Раз в 5 минут запрашиваем пинг 
                if (counter % 5 == 1)
                {
                    long srvId = FiscalSettingManager.Instance.Settings.Credential.ServerId;

                    msg = "Выполняется запрос пинг к серверу ПЦ";
                    SetUserInformation(msg);
                    Log.AddToServiceThreadLog(msg);

                    if (ServerPinger.Ping(srvId, srvInfo, fiscalInfo))
                    {
                        SetUserInformation(">> успешно");
                        Log.AddToServiceThreadLog("Запрос Пинг успешно выполнен");
                    }
                    else
                    {
                        SetUserInformation(">> не выполнен");
                        Log.AddToServiceThreadLog("Запрос Пинг - ошибка выполнения");
                    }
                }

                // Проверка необходимости выкладывания регламентного задания
                // снимать Z - отчет
                if (FiscalWorkerCore.Instance.Printers != null && FiscalWorkerCore.Instance.Printers.Length > 0)
                {
                    foreach (IFiscalPrinter fr in FiscalWorkerCore.Instance.Printers)
                    {
                        if (fr == null || fr.IsConnected == false)
                            continue;

                        // Проверяем необходимость снятия Z-отчета
                        // сравнением времени последнего Z-отчета по списку фиск-регистраторов
                        // и время текущего Z-отчета с конфигурацией ККМ

                        DateTime now = DateTime.Now;

                        Device dev = FiscalSettingManager.Instance.GetDeviceByNumber(fr.Number);

                        // A register with TimeSpan.MinValue as its Z-report time, or with no
                        // matching device in settings, is never reported on a schedule.
                        if (dev != null && fr.ZReportTime != TimeSpan.MinValue)
                        {
                            // если текущее время больше
                            // времени запуска Z-отчета и
                            // дата последнего Z-отчета НЕ ТЕКУЩАЯ
                            // то выполняем Z-отчет 

                            // время запуск отсечено 5 минут
                            if (NeedZReportOperation(fr.ZReportTime, dev.LastZReportDate))
                            {
                                // The Z-report is only issued when the printer state is Ok;
                                // otherwise the attempt is logged and repeated next minute.
                                if (fr.PrinterState == PrinterState.Ok)
                                {
                                    // ККМ работает
                                    msg = String.Format("ФР #{0}. Выдано задание снять Z-отчет по расписанию.", fr.Number);
                                    Log.AddToServiceThreadLog(msg);
                                    SetUserInformation(msg);

                                    ZReportTask task = new ZReportTask(fr.Number, true, false);

                                    // Выполняем задание по снятию Z-отчета и ждем его завершения
                                    ExecuteTask(task);

                                    // Сохраняеи результаты по Z-отчету
                                    SaveZReportTaskResults(dev, task, fr);
                                }
                                else
                                {
                                    msg = String.Format("Невозможно дать задание снять Z-отчет. Проблемы с ФР #{0}", fr.Number);
                                    SetUserInformation(msg);
                                    Log.AddToServiceThreadLog(msg);
                                }
                            }
                        }
                    }
                } 
                else
                {
                    Log.AddToServiceThreadLog("Список ФР пуст или не определен");
                    return;
                }

            } // try
            catch (Exception ex)
            {
                Log.AddToExceptionLog("Фатальная ошибка в служебном потоке", ex);
            }
            finally
            {
                // Reset outside the lock; this is also reached on the early returns for an empty
                // register list, so the next tick can run again.
                IsWork = false;
            }
        }

        #region Callback methods

        /// <summary>
        /// Выполняет задание и ожидает его выполнения
        /// </summary>
        /// <param name="task"></param>
        private void ExecuteTask(BaseTask task) 
        {
            // The caller holds the monitor of the task object itself; Monitor.Wait releases it
            // while blocked, so whoever finishes or cancels the task has to lock the same object
            // and Pulse it, otherwise this thread never wakes.
            lock (task)
            {
                // выдаем задание в очередь выполнения
                FiscalWorkerCore.Instance.PutTaskInQueue(task);

                // ждем, пока будет свободна процедура
                while (task.IsFinished == false && task.IsCancelled == false)
                {
                    // освобождаем блокировку
                    // wait() дает signal() blocked потоку
                    // БЛОКИРУЕТСЯ
                    // при получении сигнала или laps
                    // возвращается в ready queue
                    // Затем проверяет условие
                    // если false выполняется wait(), извне блокировки
                    System.Threading.Monitor.Wait(task);
                }
            }
        }


        /// <summary>
        /// Проверяет необходимость выполнения Z-отчета:
        /// требуется, если последний Z-отчет снят не сегодня
        /// и текущее время позже времени запуска минус 5 минут
        /// </summary>
        /// <param name="time"> время запуска снятия Z-отчета</param>
        private bool NeedZReportOperation(TimeSpan time, DateTime lastReport)
        {
            // Example: ZReportTime 23:00 makes the report due from 22:55 on any day whose date is
            // later than LastZReportDate's date. With a time below 00:05 the subtraction goes
            // negative and TimeOfDay always exceeds it, so the report is due from the first tick
            // of a new day.
            time -= TimeSpan.FromMinutes(5);
            DateTime now = DateTime.Now;

            // The date check allows at most one successful report per calendar day; a failed
            // report leaves LastZReportDate unchanged, so it is retried on each following minute
            // tick.
            if (now.Date > lastReport.Date && now.TimeOfDay > time)
            {
                return true;
            }

            return false;
        }

        private void SaveZReportTaskResults(Device dev, ZReportTask task, IFiscalPrinter fr)
        {
            // сохранение времени снятия последнего Z-отчета
            // ошибка установки буферизации может возникнуть в случае
            // нахождения в openzpattern и занятости ФР
            // случай проявляется при независимом запуске запроса статуса
            // или при совпадении рабочих циклов - запроса статуса и Z-отчета

            DateTime dt = DateTime.Now;

            #region Write in Bo

            // A buffer error is checked before success, so it is reported as such and the report
            // date is not updated.
            if (task.HasBufferError) 
            {
                SetUserInformation(">> ошибка установки режима буферизации");
                Log.AddToServiceThreadLog(String.Format("ФР#{0}. Ошибка установки режима буферизации: {1}", fr.Number, task.KkmError.ToString()));
            }
            else if (task.IsSuccess)
            {
                SetUserInformation(">> успешно");
                Log.AddToServiceThreadLog(String.Format("ФР#{0}. Z-отчет снят успешно", fr.Number));

                // обновляем время успешного выполнения Z-отчета
                dev.LastZReportDate = dt;

                // записываем конфиги в ФДЛИБ
                FiscalSettingManager.Instance.SaveSettings();

                // обновляем данные в UI
                FiscalWorkerCore.Instance.SetZReportUI(fr.Number, dt);

                // сохраняем данные Z-отчета в локальную БД
                try
                {
                    // The Z-report time stored in the database is the same dt written to the
                    // settings and UI.
                    if (Db.ZReportAccept(fr.SerialNumber, dt, task.FreeBufferLength, 0) == false)
                    {
                        Log.AddToServiceThreadLog("Не удалось сохраненить данные Z-отчета в БД");
                    }
                }
                catch (Exception ex)
                {
                    Log.AddToExceptionLog("Ошибка сохранения данных Z-отчета в БД", ex);
                }
            }
            else
            {
                SetUserInformation(">> не успешно");
                Log.AddToServiceThreadLog(String.Format("ФР#{0}. Ошибка снятия Z-отчета {1}", fr.Number, task.KkmError.ToString()));
            }
            #endregion
        }

        private void DisplayServiceMessage(string msg, int pNumber)
        {
            string inf = String.Format("ФР #{0}. Выдано задание {1}", pNumber, msg);
            Log.AddToServiceThreadLog(inf);
        }

        /// <summary>
        /// Возвращает описание текущего статуса ФР
        /// </summary>
        /// <param name="task"> выполненное задание на ФР</param>
        /// <param name="message">текстовое описание статуса</param>
        private void GetMessageText(GetStateTask task, out string message)
        {
            message = String.Empty;

            // The printer faults paper-out and jam take priority over fiscal states in the
            // message.
            if (task.PrinterState == PrinterState.Ok && task.FiscalState == FiscalState.Ok)
            {
                message = "OK";
            }
            else
            {
                if (task.PrinterState == PrinterState.NoPaper)
                {
                    message = "Закончилась бумага";
                }
                else if (task.PrinterState == PrinterState.PaperJam)
                {
                    message = "Зажевана бумага";
                }
                else
                {
                    if (task.FiscalState == FiscalState.NotClosedSession)
                        message = "Смена превысила 24 часа";
                    else if (task.FiscalState == FiscalState.NotClosedCheck)
                        message = "Открытый чек в ККМ";
                    else
                        message = "Другая фискальная ошибка";
                }
            }
        }

        #endregion

        #endregion

        #region service task(thread) fields

        /// <summary>
        /// Текущий счетчик вызовов обработчика событий таймера
        /// </summary>
        private long counter;

        /// <summary>
        /// Маркер того, что данные будут разделяться между потоками
        /// выдается всем заданиям при локальной инициализации
        /// </summary>
        private static object lock_object = new object();

        /// <summary>
        /// Для отправки данных о состоянии ФР на сервер ПЦ
        /// </summary>
        private FiscalServerInfo srvInfo;
        private FiscalRegisterInfo[] fiscalInfo;

        #endregion
    }
}
