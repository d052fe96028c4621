/*
 * Defines the event-argument types for printer status and fiscal status. EventArgsFiscal holds a
 * status, an error code and a message. Its two subclasses set the status differently in their
 * constructors: one from the device error code, the other from the high part of a FiscalMode.
 */
using System;

namespace FiscalServiceCommon.Devices
{
    public class EventArgsPrinter : EventArgs
    {
        PrinterStatus _status;
        public EventArgsPrinter(PrinterStatus status)
        {
            _status = status;
        }

        public PrinterStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

    }

    /// <summary>
    /// The fields are protected so that subclass constructors can set them directly. The public
    /// setters still let a handler overwrite the status, code or message afterwards.
    /// </summary>
    public abstract class EventArgsFiscal : EventArgs
    {
        protected FiscalStatus _status;
        protected int err;
        protected string msg;

        public FiscalStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }
        public int ErrorCode
        {
            get
            {
                return err;
            }
            set
            {
                err = value;
            }
        }
        public string ErrorMessage
        {
            get
            {
                return msg;
            }
            set
            {
                msg = value;
            }
        }
    }

    /// <summary>
    /// Maps device error codes to fiscal status: 0 is OK, 136 is an unclosed session, 155 is an
    /// unclosed check, anything else is Other.
    /// </summary>
    public class EventArgsFiscalPayKoisk : EventArgsFiscal
    {
        public EventArgsFiscalPayKoisk(int error_code, string error_msg)
        {
            err = error_code;
            msg = error_msg;
            
            if (err == 0)
                _status = FiscalStatus.OK;
            else if (err == 136)
                _status = FiscalStatus.NotClosedSession;
            else if (err == 155)
                _status = FiscalStatus.NotClosedCheck;
            else
                _status = FiscalStatus.Other;
        }
       
    }

    public class EventArgsFiscalYarus : EventArgsFiscal
    {
        /// <summary>
        /// The status comes only from fm.Hi. The error code and message are stored but play no part
        /// in the status. For example, mode 8.0 gives NotClosedCheck even when the error code is 0.
        /// Hi 2 or 4 gives OK. Any Hi outside 2, 3, 4 and 8 gives Other.
        /// </summary>
        public EventArgsFiscalYarus(FiscalMode fm, int error_code, string error_msg)
        {
            err = error_code;
            msg = error_msg;

            if (fm.Hi == 3)
                _status = FiscalStatus.NotClosedSession;
            else if (fm.Hi == 8)
                _status = FiscalStatus.NotClosedCheck;
            else if (fm.Hi == 2 || fm.Hi == 4)
                _status = FiscalStatus.OK;
            else
                _status = FiscalStatus.Other;
        }
        
    }

}
