/*
 * Runs one worker thread per fiscal printer, fed from three shared queues (service, priority and
 * ordinary) that are all guarded by one lock. Init probes each device's port and builds its
 * printer, UI control, wrapper and unstarted thread; RunThreads then starts the threads of the
 * connected printers. Producers call PutTaskInQueue, which enqueues a task and wakes the workers.
 * Each WorkMethod waits on the lock until it can take a task, runs it under the task's own lock
 * and reports the result to its control. CorrectTerminate stops the workers and cancels leftover
 * tasks; SetNotTerminate clears the flags for another run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using FiscalServerUI;
using FiscalServiceCommon.Devices;

namespace FiscalServiceCommon
{
    public class FiscalWorkerCore
    {
        private static readonly object instanceLock = new object();
        private static FiscalWorkerCore m_Instance = null;
        /// <summary>
        /// Double-checked locking creates the shared instance on first access. Only the first
        /// reader of a null m_Instance builds it.
        /// </summary>
        public static FiscalWorkerCore Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (instanceLock)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new FiscalWorkerCore();
                        }
                    }
                }
               return m_Instance;
            }
        }

        /// <summary>
        /// Guards the three queues, their counters, IsTerminated and the IsBusy checks. Workers
        /// Wait on it, and every change to the queues ends with PulseAll on it.
        /// </summary>
        private object locker = new object();

        private Queue<BaseTask> QPriorityTask = new Queue<BaseTask>();
        private Queue<BaseTask> QSimpleTask = new Queue<BaseTask>();
        /// <summary>
        /// Service tasks carry a PrinterNumber and may be taken only by that printer's worker.
        /// Priority and ordinary tasks may be taken by any worker whose printer is ready.
        /// </summary>
        private Queue<BaseServiceTask> QServiceTask = new Queue<BaseServiceTask>();

        /// <summary>
        /// Snapshots of the queue lengths, taken under the lock. SetTotals and GetPaymentsInQueue
        /// read them without it.
        /// </summary>
        private int PriorityTaskCount;
        private int SimpleTaskCount;
        private int ServiceTaskCount;

        /// <summary>
        /// Index i in wrappers, workers, printers and controls always refers to devices[i]. The
        /// slot stays null when that device produced no printer.
        /// </summary>
        WorkWrapper[] wrappers;
        Thread[] workers;

        /// <summary>
        /// Set by CorrectTerminate and cleared by SetNotTerminate. A worker leaves its loop once it
        /// sees this flag after waking.
        /// </summary>
        private bool IsTerminated;

        /// <summary>
        /// Becomes true as soon as RunThreads starts any thread. CanExitApp uses it to tell "never
        /// started" apart from "running".
        /// </summary>
        private bool wasRunned;

        #region Порты и устройства

        IFiscalPrinter[] printers;

        PrinterControlUI[] controls;

        #endregion

        #region Свойства

        /// <summary>
        /// Returns true if no thread was ever started or if termination has been requested. It
        /// returns false only while started workers have not been told to stop.
        /// </summary>
        public bool CanExitApp
        {
            get
            {
                if (wasRunned == false)
                {
                    return true;
                }

                if (IsTerminated)
                {
                    return true;
                }

                return false;
            }
        }

        public FiscalWorkerCore()
        {

        }

        public IFiscalPrinter[] Printers
        {
            get
            {
                return this.printers;
            }
        }

        public PrinterControlUI[] PrinterControls
        {
            get
            {
                return this.controls;
            }
        }

        public SetTotalQueueDelegate SetTotalQueueCallback
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// Only DeviceType.Atol yields a printer, a PayVkp80 over this port. Other types get port
        /// settings, but null is returned. The port is opened only to test it and is closed again
        /// in finally. PortEnabled therefore says whether Open succeeded, and the printer receives
        /// the port in a closed state.
        /// </summary>
        private IFiscalPrinter GetFiscalPrinter(Device dev, out bool PortEnabled)
        {
            PortEnabled = false;
            IFiscalPrinter IRes = null;
            SerialPort port = new SerialPort(dev.ComPort);
            port.BaudRate = dev.BaudRate;

            if (dev.DevType == DeviceType.Atol)
            {
                port.ReadTimeout = 500;
                port.WriteTimeout = 500;
                port.DtrEnable = true;
                port.Parity = Parity.None;
                IRes = new PayVkp80(dev.ComPort, port);
            }
            else if (dev.DevType == DeviceType.Shtrich)
            {
                port.ReadTimeout = 100;
                port.WriteTimeout = 100;
                port.DtrEnable = true;
                port.Parity = Parity.None;
            }

            try
            {
                port.Open();
                PortEnabled = true;
            }
            catch
            {
                PortEnabled = false;
            }
            finally
            {
                if (port.IsOpen)
                {
                    port.Close();
                }
            }

            return IRes;
        }

        

        /// <summary>
        /// Rebuilds all arrays with one slot per device. Slots for devices that yield no printer
        /// stay null, and RunThreads and the wrapper lookups skip them.
        /// </summary>
        public void Init(Device[] devices, bool forceInit = false)
        {
            if (devices == null)
            {
                throw new ArgumentNullException("Ошибка. Список устройств пуст либо равен null");
            }

            int count = devices.Length;

            this.workers = new Thread[count];
            printers = new IFiscalPrinter[count];
            controls = new PrinterControlUI[count];
            wrappers = new WorkWrapper[count];
            for (int i = 0; i < count; i++)
            {
                bool isPortGood = false;

                IFiscalPrinter p = GetFiscalPrinter(devices[i], out isPortGood);

                if (p != null)
                {
                    try
                    {
                        // Recognition is attempted only when the port opened, and p.Init runs only
                        // after a successful recognition. A throw from either call marks the
                        // printer unconnected, but it is still added to the arrays below.
                        if (isPortGood && p.RecognizeDevice())
                        {
                            p.IsConnected = true;

                            Log.AddToProgrammerLog(string.Format("Фискальный регистратор {0}, версия ПО {1} установлен на {2}", p.DeviceName, p.Soft, devices[i].ComPort));

                            p.Init();
                        }
                        else
                        {
                            p.IsConnected = false;
                            Log.AddToProgrammerLog(string.Format("Порт {0} недоступен или устройство не найдено", devices[i].ComPort));
                        }
                    }
                    catch (Exception exc)
                    {
                        p.IsConnected = false;
                        Log.AddToExceptionLog("Ошибка при инициалиации устройства", exc);
                    }

                    // The Z-report time and the number are set whatever the connection result.
                    // Unconnected printers therefore still appear in the UI and in lookups by
                    // number.
                    p.ZReportTime = devices[i].GetZReportTime();

                    p.Number = devices[i].Number;

                    printers[i] = p;

                    // The thread is created but not started here. RunThreads starts it with the
                    // wrapper as its argument.
                    workers[i] = new Thread(WorkMethod);

                    controls[i] = new PrinterControlUI(devices[i].Number);
                    wrappers[i] = new WorkWrapper(devices[i].Number, p, controls[i], workers[i]);

                    VisualizePrinterInfo(printers[i], controls[i], devices[i]);
                    // Service buttons on this control route into ServiceActionMethod, which queues
                    // a task tagged with this device number.
                    controls[i].ServiceActionCallback = ServiceActionMethod;
                }
            }
        }

        public void RunThreads(Device[] devices)
        {
            // Covers Init never having been called and an empty device list. Nothing is started,
            // so wasRunned stays false.
            if (this.wrappers == null || this.wrappers.Count() == 0)
            {
                Log.AddToProgrammerLog("Список устройств не определен");
                return;
            }

            int count = this.wrappers.Count();

            for (int i = 0; i < count; i++)
            {
                if (wrappers[i] == null)
                {
                    continue;
                }

                wrappers[i].PrinterUI.ClearMessageLog();

                // Unconnected printers never get a started thread, so no worker takes their
                // service tasks.
                if (wrappers[i].Printer.IsConnected)
                {
                    // The wrapper is passed as the thread argument; WorkMethod casts it back to
                    // reach the printer and UI.
                    wrappers[i].WorkThread.Start(wrappers[i]);
                    this.wasRunned = true;
                }
            }
        }

        #region Визуализация


        /// <summary>
        /// Copies identity data from the printer and device into the control. The service button is
        /// enabled only for a connected printer.
        /// </summary>
        private void VisualizePrinterInfo(IFiscalPrinter printer, PrinterControlUI ui, Device dev)
        {
            ui.DeviceName = printer.DeviceName;
            ui.Soft = printer.Soft;
            ui.SerialNumber = printer.SerialNumber.ToString();
            ui.Eklz = printer.Eklz.ToString();
            ui.PortName = dev.ComPort;
            ui.IsConnected = printer.IsConnected;
            ui.IsFiscal = printer.IsFiscal;
            ui.LastZReportDate = dev.LastZReportDate;

            if (printer.IsConnected)
            {
                ui.InitializationInfo = "Устройство инициализировано";
                ui.IsServiceButtonEnabled = true;
            }
            else
            {
                ui.InitializationInfo = "Устройство не распознано";
                ui.IsServiceButtonEnabled = false;
            }
        }

        /// <summary>
        /// Updates the state only when called on the control's UI thread. A call from any other
        /// thread does nothing.
        /// </summary>
        private void VisualizePrinterState(IFiscalPrinter printer, PrinterControlUI ui, string state)
        {
            if (ui.InvokeRequired)
            {
                return;
            }

            ui.State = state;
        }

        public void SetZReportUI(int number, DateTime date)
        {
            if (this.wrappers != null)
            {
                // Lookup by device number, skipping null slots. The first match wins, and an
                // unknown number is silently ignored.
                WorkWrapper wrp = wrappers.FirstOrDefault((w => w != null && w.Number == number));
                
                if(wrp!=null)
                {
                    wrp.PrinterUI.LastZReportDate = date;
                }
            }
        }

        public void SetStateUI(int number, string message)
        {
            if (this.wrappers != null)
            {
                WorkWrapper wrp = wrappers.FirstOrDefault((w => w != null && w.Number == number));

                if (wrp != null)
                {
                    wrp.PrinterUI.SetState(message);
                }
            }
        }

        #endregion

        #region Методы для работы с очередью задач и управления потоками

        /// <summary>
        /// Service tasks are recognised by type and go to the service queue whatever their
        /// IsPriority says. PulseAll wakes every waiting worker so that each re-checks its wait
        /// condition.
        /// </summary>
        public void PutTaskInQueue(BaseTask task)
        {
            BaseServiceTask _serviceTask;
            
            lock (this.locker)
            {
                _serviceTask = task as BaseServiceTask;
                
                if (_serviceTask != null)
                {
                    this.QServiceTask.Enqueue(_serviceTask);
                }
                else if (task.IsPriority)
                {
                    this.QPriorityTask.Enqueue(task);
                }
                else
                {
                    this.QSimpleTask.Enqueue(task);
                }

                PriorityTaskCount = QPriorityTask.Count;
                SimpleTaskCount = QSimpleTask.Count;
                ServiceTaskCount = QServiceTask.Count;

                // Called while holding locker, so the totals callback runs inside the queue lock
                // here.
                SetTotals();

                Monitor.PulseAll(this.locker);
            }
        }

        /// <summary>
        /// Works in two phases. First the flag is set and waiting workers are woken so they leave
        /// their loops; the one-second pause gives them time to do so. Then every leftover task is
        /// dequeued, marked cancelled if not finished, and its monitor is pulsed. WorkMethod takes
        /// a task's lock only after releasing locker, so locking tasks inside locker here keeps one
        /// lock order.
        /// </summary>
        public void CorrectTerminate()
        {
            BaseTask t = null;
           
            lock (this.locker)
            {
                IsTerminated = true;
                Monitor.PulseAll(this.locker);
            }

            Thread.Sleep(1000);

            lock (this.locker)
            {
                //Очищаем очереди приоритетных платежей
                if (this.QPriorityTask.Count > 0)
                {
                    t = this.QPriorityTask.Dequeue();
                    while (t != null)
                    {
                        lock (t)
                        {
                            if (!t.IsFinished)
                            {
                                t.IsCancelled = true;
                            }

                            // In the priority queue the task monitor is pulsed even for a finished
                            // task. In the other two queues the pulse happens only for unfinished
                            // ones.
                            Monitor.Pulse(t);
                        }

                        t = this.QPriorityTask.Count > 0 ? this.QPriorityTask.Dequeue() : null;
                    }
                }

                //Очищаем очередь платежей
                if (this.QSimpleTask.Count > 0)
                {
                    t = QSimpleTask.Dequeue();
                    while (t != null)
                    {
                        lock (t)
                        {
                            if (!t.IsFinished)
                            {
                                t.IsCancelled = true;
                                Monitor.Pulse(t);
                            }
                        }

                        t = this.QSimpleTask.Count > 0 ? this.QSimpleTask.Dequeue() : null;
                    }
                }

                //Очищаем очередь сервисных заданий
                if (this.QServiceTask.Count > 0)
                {
                    t = this.QServiceTask.Dequeue();
                    while (t != null)
                    {
                        lock (t)
                        {
                            if (!t.IsFinished)
                            {
                                t.IsCancelled = true;
                                Monitor.Pulse(t);
                            }
                        }

                        t = this.QServiceTask.Count > 0 ? this.QServiceTask.Dequeue() : null;
                    }
                }

                Monitor.PulseAll(this.locker);
            }

            // The queues are empty at this point, so the counters are zeroed and the totals show
            // "0/0/0".
            this.PriorityTaskCount = 0;
            this.SimpleTaskCount = 0;
            this.ServiceTaskCount = 0;

            SetTotals();
        }

        /// <summary>
        /// Clears both flags, so CanExitApp returns true again until a thread is started. A Thread
        /// that has finished cannot be started again, so a new run needs Init to build fresh
        /// threads first.
        /// </summary>
        public void SetNotTerminate()
        {
            lock (this.locker)
            {
                this.wasRunned = false;
                this.IsTerminated = false;
            }
        }

        /// <summary>
        /// Looks only at the head of the service queue, and the caller must hold locker. For
        /// example, if the head is for printer 2, printer 1 gets false even when a later task is
        /// meant for it.
        /// </summary>
        private bool IsExistServiceTask(IFiscalPrinter fp)
        {
            if(this.QServiceTask.Count == 0)
            {
                return false;
            }

            BaseServiceTask task = this.QServiceTask.Peek();

            if(task.PrinterNumber == fp.Number)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Returns true when any payment is queued and both the printer state and the fiscal state
        /// are Ok. A printer in any other state leaves payments for the other workers. The caller
        /// must hold locker.
        /// </summary>
        private bool CanMakePayment(IFiscalPrinter fp)
        {
            //Если в очереди заданий нет платежей - возвращаем false
            if (this.QPriorityTask.Count== 0 && this.QSimpleTask.Count == 0)
            {
                return false;
            }

            //Если устройство не имеет ошибок и не требует выполнения каких либо действий - возвращаем true
            if (fp.PrinterState == PrinterState.Ok && fp.FiscalState == FiscalState.Ok)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts priority and ordinary tasks only; service tasks are excluded.
        /// </summary>
        public int GetPaymentsInQueue()
        {
            return this.PriorityTaskCount + this.SimpleTaskCount;
        }

        /// <summary>
        /// Reports the counters as "priority/ordinary/service", for example 2, 5 and 1 give
        /// "2/5/1". Exceptions thrown by the callback are logged and never reach the caller.
        /// </summary>
        private void SetTotals()
        {
            if (this.SetTotalQueueCallback != null)
            {
                try
                {
                    this.SetTotalQueueCallback.Invoke(string.Format("{0}/{1}/{2}", PriorityTaskCount, SimpleTaskCount, ServiceTaskCount));
                }
                catch (Exception exc)
                {
                    Log.AddToExceptionLog("Ошибка визуализации данных", exc);
                }
            }
        }

        #endregion

        /// <summary>
        /// Maps a service button to a task for that printer number. ZReport uses ZReportTask with
        /// both flags true. Beep and StopBeep use SetBufferTask with true or false.
        /// </summary>
        private void ServiceActionMethod(int number, SeviceActions action)
        {
            BaseTask serviceTask = null;

            if (action == SeviceActions.ZReport)
            {
                serviceTask = new ZReportTask(number, true, true);
            }
            else if (action == SeviceActions.XReport)
            {
                serviceTask = new XReportTask(number);
            }
            else if(action == SeviceActions.Beep)
            {
                serviceTask = new SetBufferTask(number, true);
            }
            else if (action == SeviceActions.StopBeep)
            {
                serviceTask = new SetBufferTask(number, false);
            }

            PutTaskInQueue(serviceTask);
        }

        /// <summary>
        /// Рабочий элемент единичного потока, работающего с ККМ
        /// </summary>
        /// <param name="arg"></param>
        private void WorkMethod(object arg)
        {
            BaseTask task = null;
            WorkWrapper wr = arg as WorkWrapper;

            if (wr == null)
            {
                return;
            }

            IFiscalPrinter printer = wr.Printer;

            if (printer == null)
            {
                return;
            }
           
            int number = printer.Number;

            Log.AddToProgrammerLog(string.Format("Поток {0} запущен", number));

            while (true)
            {
                wr.AddMessageToLog("Ожидание поступления задания...");

                lock (this.locker)
                {
                    // The loop waits while the printer is busy. When not busy, it also waits until
                    // termination, a payment this printer may take, or a service task for it at
                    // the head of the queue. PulseAll from producers, CorrectTerminate or other
                    // workers wakes it to re-check.
                    while (printer.IsBusy || (this.IsTerminated == false && CanMakePayment(printer) == false && IsExistServiceTask(printer) == false))
                    {
                        Monitor.Wait(this.locker);
                    }


                    if (this.IsTerminated)
                    {
                        break;
                    }

                    // Order of preference: service, then priority, then ordinary. The service
                    // queue is taken only when its head is meant for this printer.
                    if (IsExistServiceTask(printer))
                    {
                        // The wait condition guarantees that, unless terminating, one of these
                        // branches dequeues a task.
                        task = this.QServiceTask.Dequeue();
                    }
                    else if (this.QPriorityTask.Count > 0)
                    {
                        task =this.QPriorityTask.Dequeue();
                    }
                    else if (this.QSimpleTask.Count > 0)
                    {
                        task = this.QSimpleTask.Dequeue();
                    }

                    if (task != null)
                    {
                        // Set while still inside the lock, so no later wait check can treat this
                        // printer as free while its task runs.
                        printer.IsBusy = true;
                    }

                    PriorityTaskCount = QPriorityTask.Count;
                    SimpleTaskCount = QSimpleTask.Count;
                    ServiceTaskCount = QServiceTask.Count;

                    // Wakes the other workers because the queue heads changed. For example,
                    // another printer's service task may now be at the front.
                    Monitor.PulseAll(this.locker);
                }


                if (task != null)
                {
                    SetTotals();

                    wr.AddMessageToLog("Получено задание: "+task.UserInfo);
                    Log.AddToProgrammerLog(string.Format("Поток {0} получил задачу: {1}", number, task.UserInfo));

                    // The task's lock is held while it runs, so a thread waiting on the task wakes
                    // only after the work ends. An exception is logged and the task is marked
                    // finished instead of ending the thread. A ClearDleException also adds the hex
                    // packet to the log message.
                    lock (task)
                    {
                        try
                        {
                            try
                            {
                                task.DoWork(printer);
                            }                           
                            catch (ClearDleException dleex)
                            {
                                task.IsFinished = true;

                                string ex_message = string.Format("ФР#{0}. Исключение очистки экр.символов [{1}]", printer.Number, dleex.InputPacket);

                                Log.AddToExceptionLog(ex_message, dleex);
                            }
                            catch (Exception exc)
                            {
                                task.IsFinished = true;

                                string ex_message = string.Format("ФР#{0}. Исключение при выполнении задачи", printer.Number);

                                Log.AddToExceptionLog(ex_message, exc);
                            }
                        }
                        finally
                        {
                            // Cleared in finally so the printer can take work again even after a
                            // failure. This is done outside locker, and this same thread re-checks
                            // IsBusy on its next pass.
                            printer.IsBusy = false;
                        }
                        // Wakes one thread waiting on this task's monitor, if any.
                        Monitor.Pulse(task);
                    }

                    
                    // The error and result are shown after the task lock is released, so the UI
                    // update does not hold it.
                    wr.SetError(task.KkmError.ToString());
                    wr.AddMessageToLog(task.ResultInfo);

                    Log.AddToProgrammerLog(string.Format("Поток {0} {1}", number, task.ResultInfo));
                }
            } // конец while(true)

            // Closes the printer's port on shutdown. A failure to close is only written to the UI
            // log.
            if (this.IsTerminated)
            {
                try
                {
                    if (printer.Port.IsOpen)
                    {
                        printer.Port.Close();
                    }
                }
                catch
                {
                    wr.AddMessageToLog("Ошибка при закрытии порта");
                }

                wr.AddMessageToLog("Прием запросов остановлен.");
                Log.AddToProgrammerLog(string.Format("Поток {0} завершил работу", number));
            }

            
        }//end WorkMethod
    }
}
