/*
 * Defines queued jobs that each run one operation, or a short chain of operations, against the
 * IFiscalPrinter handed to DoWork, and then publish the outcome through the inherited IsSuccess,
 * KkmError and IsFinished. Each DoWork sets IsFinished on every return path and copies the
 * printer's LastErrorByte into KkmError after the call whose result it reports. PaymentTask
 * registers a payment and then reads back the fiscal record in three further queries, stopping at
 * the first failure and logging which step broke. The remaining tasks wrap single commands such as
 * X and Z reports, buffering changes, state queries and cancelling an open check.
 */
namespace FiscalServiceCommon
{
    using FiscalServiceCommon.Devices;
    using FiscalServiceContracts;
    using System;

    public class PaymentTask : BaseTask
    {
        private decimal sum = 0.0M;
        private long terminal;
        private long tran;

        public PaymentTask(bool priority, long Terminal, long Transaction, decimal payment_sum)
        {
            this.terminal = Terminal;
            this.tran = Transaction;
            this.sum = payment_sum;
            base.IsPriority = priority;
        }

        /// <summary>
        /// Each printer query runs only if the previous one succeeded. The first failure sets
        /// HasError, records the error byte and logs a line tagged with the step that failed, and
        /// every later query is skipped.
        /// </summary>
        public override void DoWork(IFiscalPrinter fr)
        {
            string str;
            // These defaults survive only on failure paths, where they are never used, because
            // FiscalPayment is built only on success.
            long kpkNumber = 0L;
            long eklz = 0L;
            long kpkValue = 0L;
            long inn = 0L;
            long snFN = 0L;
            long checkNumber = 0L;
            long documentNumber = 0L;
            DateTime checkDate = DateTime.MinValue;
            if (fr.Payment(this.sum))
            {
                if (fr.GetLastKPK(out kpkNumber))
                {
                    // The document's sum is written back into this.sum, so after this call
                    // FiscalPayment.Sum and UserInfo show the amount the printer reports rather
                    // than the amount requested.
                    if (fr.GetEklzDocument(kpkNumber, out snFN, out inn, out eklz, out kpkValue, out checkDate, out this.sum))
                    {
                        if (fr.GetCheckAndDocNumber(out checkNumber, out documentNumber))
                        {
                            // The numbers the printer returns are stored one lower, so a returned
                            // check number of 101 is recorded as 100.
                            checkNumber--;
                            documentNumber--;
                            // IsSuccess is set only on this path, and every failure path leaves it
                            // unchanged.
                            this.HasError = false;
                            base.IsSuccess = true;
                        }
                        else
                        {
                            this.HasError = true;
                            base.KkmError = fr.LastErrorByte;
                            Log.AddToPaymentErrorLog(string.Format("trm={0};tran={1};err={2};msg={3}; запрос номера чека", this.terminal, this.tran, base.KkmError, fr.LastErrorMessage));
                        }
                    }
                    else
                    {
                        this.HasError = true;
                        base.KkmError = fr.LastErrorByte;
                        Log.AddToPaymentErrorLog(string.Format("trm={0};tran={1};err={2};msg={3}; запрос документа", this.terminal, this.tran, base.KkmError, fr.LastErrorMessage));
                    }
                }
                else
                {
                    this.HasError = true;
                    base.KkmError = fr.LastErrorByte;
                    Log.AddToPaymentErrorLog(string.Format("trm={0};tran={1};err={2};msg={3}; запрос КПК", this.terminal, this.tran, base.KkmError, fr.LastErrorMessage));
                }
            }
            else
            {
                this.HasError = true;
                base.KkmError = fr.LastErrorByte;
                Log.AddToPaymentErrorLog(string.Format("trm={0};tran={1};err={2};msg={3}; регистрация", this.terminal, this.tran, base.KkmError, fr.LastErrorMessage));
            }
            // On failure FiscalPayment is not assigned, so for a fresh task it stays null and only
            // HasError tells the two outcomes apart.
            if (!this.HasError)
            {
                str = string.Format("Платеж Terminal={0}; Tran={1} успешно обработан на ФР", this.terminal, this.tran);
                this.FiscalPayment = new FiscalPayment
                {
                    CheckDate = checkDate,
                    CheckNumber = checkNumber,
                    DocumentNumber = documentNumber,
                    Eklz = eklz,
                    Inn = inn,
                    KpkNumber = kpkNumber,
                    KpkValue = kpkValue,
                    SerialNumber = snFN,
                    Sum = this.sum
                };
            }
            else
            {
                str = string.Format("Платеж Terminal={0}; Tran={1} обработан на ФР c ошибкой", this.terminal, this.tran);
            }
            Log.AddToProgrammerLog(str);
            base.IsFinished = true;
        }

        public FiscalPayment FiscalPayment { get; private set; }

        public bool HasError { get; private set; }

        public override string UserInfo =>
            string.Format("Платеж сумма={0},терм={1},тран={2}", this.sum, this.terminal, this.tran);
    }

    public class ZReportTask : BaseServiceTask
    {
        /// <summary>
        /// Holds the buffering mode passed to SetZReportBuffer, unless default settings are
        /// requested.
        /// </summary>
        private bool buffer = true;
        private bool useDefaultBufferSettings;
        /// <summary>
        /// This value is filled by SetZReportBuffer only when buffer settings are applied;
        /// otherwise it stays 0.
        /// </summary>
        private int freeBufferLength;

        public ZReportTask(int pNumber, bool useBuffer, bool useDefaultSettings = false)
        {
            base.PrinterNumber = pNumber;
            this.buffer = useBuffer;
            this.useDefaultBufferSettings = useDefaultSettings;
        }

        public override void DoWork(IFiscalPrinter fr)
        {
            // When default settings are requested, the buffering step is skipped and the Z report
            // runs without changing buffering first.
            if (!this.useDefaultBufferSettings)
            {
                base.IsSuccess = fr.SetZReportBuffer(this.buffer, out this.freeBufferLength);
                // A buffering failure ends the task before the Z report runs. Both kinds of
                // failure leave IsSuccess false, so HasBufferError is what distinguishes a
                // buffering failure from a failed report.
                if (!base.IsSuccess)
                {
                    base.KkmError = fr.LastErrorByte;
                    this.HasBufferError = true;
                    base.IsFinished = true;
                    return;
                }
            }
            base.IsSuccess = fr.ZReport();
            // KkmError here comes from the Z report call, because a successful buffering step
            // records no error byte.
            base.KkmError = fr.LastErrorByte;
            base.IsFinished = true;
        }

        public int FreeBufferLength =>
            this.freeBufferLength;

        public bool HasBufferError { get; private set; }

        public override string UserInfo =>
            "Снять Z-отчет";
    }

    public class GetStateTask : BaseServiceTask
    {
        public GetStateTask(int pNumber)
        {
            base.PrinterNumber = pNumber;
        }

        /// <summary>
        /// The return values of both queries are ignored, so IsSuccess ends up true even if a query
        /// fails. KkmError holds the error byte left after the second query, and each state object
        /// is read from the printer right after its own query.
        /// </summary>
        public override void DoWork(IFiscalPrinter fr)
        {
            fr.GetCurrentState();
            this.PrinterState = fr.PrinterState;
            fr.GetCurrentFiscalState();
            this.FiscalState = fr.FiscalState;
            base.KkmError = fr.LastErrorByte;
            base.IsFinished = true;
            base.IsSuccess = true;
        }

        public FiscalState FiscalState { get; private set; }

        public PrinterState PrinterState { get; private set; }

        public override string UserInfo =>
            "Запросить состояние ФР";
    }

    public class SetBufferTask : BaseServiceTask
    {
        private bool buffer = true;
        private int freeBufferLength;

        public SetBufferTask(int pNumber, bool useBuffer)
        {
            base.PrinterNumber = pNumber;
            this.buffer = useBuffer;
        }

        public override void DoWork(IFiscalPrinter fr)
        {
            // freeBufferLength receives the count the printer reports, and ResultInfo shows it on
            // success.
            base.IsSuccess = fr.SetZReportBuffer(this.buffer, out this.freeBufferLength);
            base.KkmError = fr.LastErrorByte;
            base.IsFinished = true;
        }

        /// <summary>
        /// A value set here is overwritten when DoWork runs.
        /// </summary>
        public int FreeBufferLength
        {
            get => 
                this.freeBufferLength;
            set => 
                this.freeBufferLength = value;
        }

        public override string UserInfo =>
            ("Установить режим буферизации: " + (this.buffer ? "ВКЛ" : "ВЫКЛ"));

        /// <summary>
        /// Changing UseBuffer after DoWork has run alters only the UserInfo text, not the printer.
        /// </summary>
        public bool UseBuffer
        {
            get => 
                this.buffer;
            set => 
                this.buffer = value;
        }

        public override string ResultInfo
        {
            get
            {
                if (base.IsSuccess)
                {
                    return string.Format("Задание выполнено успешно. Свободных ячеек {0}", this.freeBufferLength);
                }
                return string.Format("Задание выполнено неуспешно. Ошибка {0}", base.KkmError);
            }
        }
    }

    public class XReportTask : BaseServiceTask
    {
        public XReportTask(int pNumber)
        {
            base.PrinterNumber = pNumber;
        }

        public override void DoWork(IFiscalPrinter fr)
        {
            base.IsSuccess = fr.XReport();
            base.KkmError = fr.LastErrorByte;
            base.IsFinished = true;
        }

        public override string UserInfo =>
            "Снять X-отчёт";
    }

    public class CloseFreeCheckTask : BaseServiceTask
    {
        public CloseFreeCheckTask(int pNumber)
        {
            base.PrinterNumber = pNumber;
        }

        public override void DoWork(IFiscalPrinter fr)
        {
            // On success any earlier error byte is cleared to 0; on failure IsSuccess is left
            // unchanged.
            if (fr.CancelCheck())
            {
                base.IsSuccess = true;
                base.KkmError = 0;
            }
            else
            {
                base.KkmError = fr.LastErrorByte;
            }
            base.IsFinished = true;
        }

        public override string UserInfo =>
            "Закрыть незакрытый чек продажи";
    }

    public class TestOnlyTask : BaseTask
    {
        private long kpkNumber;

        public TestOnlyTask(long kpk)
        {
            this.kpkNumber = kpk;
            base.IsPriority = false;
        }

        /// <summary>
        /// Reads the document for the stored KPK number and discards its contents. Only whether the
        /// read succeeded is kept, along with the error byte if it did not.
        /// </summary>
        public override void DoWork(IFiscalPrinter fr)
        {
            long sn;
            long inn;
            long eklz;
            long kpkValue;
            // These initial values are replaced by the out parameters and never read.
            DateTime docDate = DateTime.Now;
            decimal docSum = 0;
            if (fr.GetEklzDocument(this.kpkNumber, out sn, out inn, out eklz, out kpkValue, out docDate, out docSum))
            {
                base.IsSuccess = true;
                base.KkmError = 0;
            }
            else
            {
                base.KkmError = fr.LastErrorByte;
            }
            base.IsFinished = true;
        }

        public override string UserInfo =>
            "Тестовый таск";
    }
}
