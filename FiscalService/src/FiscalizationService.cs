/*
 * Registers a fiscal payment for a terminal transaction and blocks the calling thread until a
 * queued worker finishes or cancels it. Each request is checked against a static stop flag and a
 * signed auth value, recorded in the database, wrapped in a PaymentTask and handed to
 * FiscalWorkerCore. The method then waits on that task's monitor and writes the final state back
 * to the database. SignalToStop and SignalToRun toggle the shared stop flag for all instances.
 */
using System;
using System.Threading;
using System.ServiceModel;
using FiscalServiceCommon;
using FiscalServiceContracts;

namespace FiscalService
{
    /// <summary>
    /// PerCall with Multiple concurrency gives each call its own instance running in parallel, so
    /// the static stop counter is the only state shared between requests.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.PerCall,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        UseSynchronizationContext = false)]
    [CallbackBehavior(UseSynchronizationContext = false)]
    public class FiscalizationService : IFiscalService
    {
        /// <summary>
        /// Any value above zero rejects new payments; it is read with Interlocked.Read so
        /// concurrent callers see a consistent 64-bit value.
        /// </summary>
        static private long stopSignal = 0;

        /// <summary>
        /// Сообщить сервису внутренний сигнал выхода и ожидания окончания всех задач
        /// </summary>
        static public void SignalToStop()
        {
            // Incrementing rather than assigning keeps the counter positive however many times
            // stop is signalled.
            Interlocked.Increment(ref stopSignal);
        }

        static public void SignalToRun()
        {
            // Resetting to zero lets new requests be accepted again.
            stopSignal = 0;
        }

        #region IFiscalService Members

        /// <summary>
        /// Регистрация фискального платежа
        /// </summary>
        public FiscalPayment RegisterPayment(long TerminalId, long Transaction, decimal Sum,
            string guid, string auth, bool IsPriority, out int errorCode)
        {
            errorCode = 0;

            Credential cred = FiscalSettingManager.Instance.Settings.Credential;
            DataBaseManager db = new DataBaseManager();
            string msg = string.Empty;

            #region попытка остановки сервиса регистрации

            // The stop check runs before any logging, signature check or database work, so a
            // rejected call leaves no database row.
            long signal = Interlocked.Read(ref stopSignal);
            if (signal > 0)
            {
                errorCode = 100;
                msg = string.Format("0. Поступил сигнал останова. Запрос отклонен. Платеж (terminal={0}, tran={1}, sum={2})", TerminalId, Transaction, Sum);
                Log.AddMessageToLog(msg);
                return null;
            }

            #endregion

            msg = string.Format("1. Поступил запрос пробить чек. Платеж (terminal={0}, tran={1}, sum={2})", TerminalId, Transaction, Sum);
            Log.AddMessageToLog(msg);

            #region защита от нежелательных звонков

            // Rejects with errorCode 1 when the auth value does not match the terminal,
            // transaction, sum and guid signed with the configured password.
            if (!SecurityHelper.VerifyFiscalPaymentSign(TerminalId, Transaction, Sum, guid, cred.Password, auth))
            {
                Log.AddMessageToLog("1.1. Неверная цифровая подпись. Запрос отклонен");
                errorCode = 1;
                return null;
            }

            #endregion

            #region регистрация факта отправки платежа в БД

            long paymentId = -1;
            // A failed insert is only logged and processing continues; the later status updates
            // run only when paymentId comes back positive.
            if (db.PaymentAccept(TerminalId, Transaction, DateTime.Now, Sum, out paymentId))
            {
                msg = string.Format("2. Платеж (Terminal={0}; Tran={1}) успешно добавлен в БД", TerminalId, Transaction);
            }
            else
            {
                msg = string.Format("2. Платеж (Terminal={0}; Tran={1}) ошибка добавления в БД", TerminalId, Transaction);
            }

            Log.AddMessageToLog(msg);

            #endregion

            PaymentTask fpo = new PaymentTask(IsPriority, TerminalId, Transaction, Sum);
            // The lock is taken before enqueueing and held until Monitor.Wait releases it. Code
            // that pulses the task must acquire this lock, so a completion cannot signal before
            // this thread starts waiting. The loop re-checks IsFinished and IsCancelled after
            // every wake.
            lock (fpo)
            {
 
                #region помещение платежа в очередь

                FiscalWorkerCore.Instance.PutTaskInQueue(fpo);
                msg = string.Format("3. Платеж (Terminal={0}; Tran={1}) помещен в очередь и ожидает обработки", TerminalId, Transaction);

                Log.AddMessageToLog(msg);

                #endregion

                #region ожидание обработки запроса

                while (!fpo.IsFinished && !fpo.IsCancelled) Monitor.Wait(fpo);

                #endregion
            }

            #region обработка ответа

            #region если задание было отменено или завершилось с ошибкой

            // Cancellation is checked before HasError, so a cancelled task reports code 100 and
            // Canceled even if it also carries an error.
            if (fpo.HasError || fpo.IsCancelled)
            {
                FiscalPaymentState state;

                #region определение ошибки для ответа на запрос

                // Cancellation maps to errorCode 100, the same code as the stop-signal rejection;
                // any other failure maps to 2 and logs the KkmError text.
                if (fpo.IsCancelled)
                {
                    state = FiscalPaymentState.Canceled;
                    errorCode = 100;
                    msg = string.Format("Платеж (Terminal={0}; Tran={1}) отменен по сигналу", TerminalId, Transaction);
                }
                else
                {
                    state = FiscalPaymentState.Error;
                    errorCode = 2;
                    msg = string.Format("Платеж (Terminal={0}; Tran={1}) ошибка обработки ФР: {2}", TerminalId, Transaction, fpo.KkmError);
                }

                #endregion

                #region в любом случае пытаемся сообщить статус обработки в БД

                if (paymentId > 0)
                {
                    // On failure the stored state carries the KkmError and no fiscal payment.
                    bool updateSuccess = db.PaymentUpdate(TerminalId, Transaction, state, fpo.KkmError, null);
                    if (!updateSuccess)
                    {
                        msg = string.Format("Платеж (Terminal={0}; Tran={1}) ошибка обновления в БД",
                            TerminalId, Transaction);
                        Log.AddMessageToLog(msg);
                    }
                }

                #endregion

                return null;
            }

            #endregion

            #region все прошло нормально

            // On success errorCode is reset to 0, and that value is also stored as the error field
            // alongside the returned fiscal payment.
            errorCode = 0;
            if (paymentId > 0)
            {
                bool updateSuccess = db.PaymentUpdate(TerminalId, Transaction, FiscalPaymentState.Success, errorCode, fpo.FiscalPayment);
                if (!updateSuccess)
                {
                    msg = string.Format("Платеж (Terminal={0}; Tran={1}) ошибка обновления в БД",
                        TerminalId, Transaction);
                    Log.AddMessageToLog(msg);
                }
            }

            return fpo.FiscalPayment;

            #endregion

            #endregion
        }

        /// <summary>
        /// Sends a non-priority request and discards both the returned payment and errorCode, so
        /// the caller cannot tell success from failure.
        /// </summary>
        public void RegisterPayment2(long TerminalId, long Transaction, decimal Sum,
            string guid, string auth)
        {
            int errorCode = 0;

            RegisterPayment(TerminalId, Transaction, Sum,
                guid, auth, false, out errorCode);
        }

        #endregion
    }
}
