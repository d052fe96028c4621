/*
 * Bundles a printer's number, printer, UI control and worker thread. FiscalWorkerCore passes it as
 * the thread argument and reports through its UI helpers.
 */
using System;
using System.Threading;
using System.ServiceModel;
using FiscalServerUI;
using FiscalServiceCommon.Devices;

namespace FiscalServiceCommon
{
    public class WorkWrapper
    {
        public int Number { get; private set; }

        public IFiscalPrinter Printer { get; set; }

        public Thread WorkThread { get; set; }
        
        public PrinterControlUI PrinterUI { get; set; }

        public WorkWrapper(int number, IFiscalPrinter p, PrinterControlUI printerUI, Thread t)
        {
            this.Number = number;
            this.Printer = p;
            this.PrinterUI = printerUI;
            this.WorkThread = t;
        }

        /// <summary>
        /// Prefixes the local time, for example "[14:05:09] text". The message is dropped when
        /// there is no control.
        /// </summary>
        public void AddMessageToLog(string message)
        {
            if (PrinterUI != null)
            {
                message = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, message);

                PrinterUI.AddMessageToLog(message);
            }
        }

        /// <summary>
        /// Unlike AddMessageToLog, this and SetError do not check for a null PrinterUI.
        /// </summary>
        public void SetState(string state)
        {
            PrinterUI.SetState(state);
        }

        public void SetError(string error)
        {
            this.PrinterUI.SetError(error);
        }
    }
}
