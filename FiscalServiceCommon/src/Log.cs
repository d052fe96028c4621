/*
 * Gives the rest of the code fixed entry points that forward each message to one Logger file
 * writer. Each call sits in a catch-all, so a logging failure never reaches the caller. Plain
 * messages go to the daily info, programmer, service thread, WCF or payment error log; exceptions
 * go to the exception log.
 */
using System;

namespace FiscalServiceCommon
{
    public static class Log
    {
        public static void AddMessageToLog(String msg)
        {
            try
            {
                GetMessage(msg);
                Logger.Info(msg);
            }
            catch (Exception)
            {
            }
        }

        public static void AddToProgrammerLog(String msg)
        {
            try
            {
                GetMessage(msg);
                Logger.Warn(msg);
            }
            catch (Exception)
            {
            }
        }

        public static void AddToExceptionLog(String msg, Exception e)
        {
            try
            {
                Logger.Error(msg, e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Passes an empty message, so the entry header shows only the timestamp before the
        /// exception details.
        /// </summary>
        public static void AddToExceptionLog(Exception e)
        {
            try
            {
                Logger.Error(String.Empty, e);
            }
            catch (Exception)
            {
            }
        }

        public static void AddToServiceThreadLog(String msg)
        {
            try
            {
                GetMessage(msg);
                Logger.ThreadInfo(msg);
            }
            catch (Exception)
            {
            }
        }

        public static void AddToWcfLog(String msg)
        {
            try
            {
                GetMessage(msg);
                Logger.WcfServiceInfo(msg);
            }
            catch (Exception)
            {
            }
        }

        public static void AddToPaymentErrorLog(String msg)
        {
            try
            {
                GetMessage(msg);
                Logger.PaymentError(msg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds "[time] message" plus a newline, with the time in the current culture's long time
        /// format.
        /// </summary>
        private static String GetMessage(String msg)
        {
            String text = "[";
            text += DateTime.Now.ToLongTimeString() + "] ";
            text += msg;
            text += Environment.NewLine;
            return text;
        }
    }
}
