/*
 * Abstract base for devices on a serial port. It stores the port name and exposes a SerialPort
 * that derived classes or callers assign; Dispose does nothing unless a subclass overrides it.
 */
using System;
using System.IO.Ports;

namespace FiscalServiceCommon.Devices
{
    public abstract class ComPortDevice : IDisposable
    {
        protected SerialPort CPort;

        public String PortName { get; private set; }

        public SerialPort Port
        {
            get { return this.CPort; }
            set { this.CPort = value; }
        }

        /// <summary>
        /// Being private, this constructor forces derived classes to use the constructor that takes
        /// a port name.
        /// </summary>
        private ComPortDevice()
        {
        }

        protected ComPortDevice(String portName, DeviceType DT)
        {
            this.PortName = portName;
        }

        #region IDisposable Members
        public virtual void Dispose()
        {
        }
        #endregion
    }
}
