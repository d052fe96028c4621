/*
 * Adds the IFiscalPrinter state as plain auto-properties to a pay-kiosk device. The serial port
 * passed in is attached to the base class's CPort.
 */
using System;
using System.IO.Ports;

namespace FiscalServiceCommon.Devices
{
    public class PayVkp80 : BasePayKioskDevice, IFiscalPrinter
    {
        public bool IsBusy { get; set; }

        public bool IsConnected { get; set; }

        public int Number { get; set; }

        public TimeSpan ZReportTime { get; set; }

        public bool NeedZReport { get; set; }

        public PayVkp80(string pname, SerialPort sp)
            : base(pname)
        {
            this.CPort = sp;
        }
    }
}
