/*
 * Defines the abstract task that a worker runs against an IFiscalPrinter through DoWork.
 * Subclasses set IsSuccess and KkmError, which ResultInfo turns into a success or error text.
 * Outside code can set IsFinished and IsCancelled. BaseServiceTask adds the number of the target
 * printer.
 */
using System;
using FiscalServiceCommon.Devices;

namespace FiscalServiceCommon
{
    public abstract class BaseTask
    {
        public bool IsPriority { get; protected set; }

        public bool IsFinished { get; set; }

        public Boolean IsSuccess { get; protected set; }

        public Boolean IsCancelled { get; set; }

        /// <summary>
        /// Because the setter is private to BaseTask, a subclass can change this text only by
        /// overriding the property.
        /// </summary>
        public virtual string UserInfo { get; private set; }

        public virtual string ResultInfo
        {
            get
            {
                // Reads "task completed successfully", or "unsuccessfully" followed by the
                // KkmError code.
                return "Задание выполнено " + (IsSuccess ? "успешно" : "неуспешно. Ошибка " + this.KkmError.ToString());
            }
        }

        public Int32 KkmError { get; protected set; }

        protected BaseTask()
        {
        }

        public abstract void DoWork(IFiscalPrinter fr);
    }

    public abstract class BaseServiceTask : BaseTask
    {
        public Int32 PrinterNumber { get; protected set; }

        protected BaseServiceTask()
            : base()
        {

        }
    }
}
