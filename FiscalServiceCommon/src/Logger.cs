/*
 * Writes log entries as text files in a Logs folder under the application base directory: one file
 * per category, plus one info file per day. Each writer queues its work on a thread-pool thread
 * through BeginInvoke and returns at once. It locks on that file's path string, so two writes to
 * the same file do not overlap. ArchiveLogs moves oversized programmer and service thread logs
 * into Logs\History under the same locks.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;

namespace FiscalServiceCommon
{
    public static class Logger
    {
        private static String PATH;
        private static String EX_PATH;
        private static String PROGRAMMER_PATH;
        private static String SERVICE_THREAD_PATH;
        private static String WCF_SERVICE_PATH;
        private static String PAYMENT_ERROR_PATH;

        /// <summary>
        /// Log folder paths come from the base directory, and the folders are created there.
        /// </summary>
        static Logger()
        {
            Logger.PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Logger.EX_PATH = Path.Combine(Logger.PATH, "exception.log");
            Logger.PROGRAMMER_PATH = Path.Combine(Logger.PATH, "programmer.log");
            Logger.SERVICE_THREAD_PATH = Path.Combine(Logger.PATH, "servicethread.log");
            Logger.WCF_SERVICE_PATH = Path.Combine(Logger.PATH, "wcf.log");
            Logger.PAYMENT_ERROR_PATH = Path.Combine(Logger.PATH, "payerror.log");

            // Failures to create a folder are ignored here; later writes then fail on their
            // background threads without reaching the caller.
            if (!Directory.Exists(Logger.PATH))
                try
                {
                    Directory.CreateDirectory(Logger.PATH);
                }
                catch (Exception) { }

            if (!Directory.Exists(Path.Combine(Logger.PATH, "History")))
                try
                {
                    Directory.CreateDirectory(Path.Combine(Logger.PATH, "History"));
                }
                catch (Exception) { }
        }

        public static void Error(String message, Exception exception)
        {
            // No EndInvoke is called, so an exception inside the write, such as one from a null
            // exception argument, is lost, and that entry is not written.
            new Action<String, Exception>((b, ex) => 
            {
                lock (Logger.EX_PATH)
                {
                    // Data entries are joined as key=value pairs separated by "; ".
                    String text = String.Format("[{0:dd-MM-yyyy HH:mm:ss.fff}] {1}\r\nSource:{2}\r\nStackTrace:{3}\r\nMessage:{4}\r\nData:{5}\r\n",
                                                        DateTime.Now,
                                                        message,
                                                        exception.Source,
                                                        exception.StackTrace,
                                                        exception.Message,
                                                        String.Join("; ", exception.Data.Keys.Cast<Object>().Select(k => k + "=" + exception.Data[k])));
                    // Encoding.Default writes in the system's default code page.
                    File.AppendAllText(Logger.EX_PATH, text, Encoding.Default);                   
                }
            }).BeginInvoke(message, exception, null, null);
        }

        public static void Info(String message)
        {
            new Action<String>((b) =>
            {
                // Info locks on the folder path because its file name changes from day to day.
                lock (Logger.PATH)
                {
                    // Each day gets its own file, named day-month-year.log.
                    String filename = Path.Combine(Logger.PATH, String.Format("{0:dd-MM-yyyy}.log", DateTime.Now));
                    String text = String.Format("[{0:HH:mm:ss.fff}] {1}\r\n", DateTime.Now, message);
                    File.AppendAllText(filename, text, Encoding.Default);
                }
            }).BeginInvoke(message, null, null);
        }

        /// <summary>
        /// Calls run on separate pool threads, so entries from two quick calls can be written out
        /// of call order.
        /// </summary>
        public static void Warn(String message)
        {
            new Action<String>((b) =>
            {
                lock (Logger.PROGRAMMER_PATH)
                {
                    String text = String.Format("[{0:dd-MM-yyyy HH:mm:ss.fff}] {1}\r\n", DateTime.Now, message);
                    File.AppendAllText(Logger.PROGRAMMER_PATH, text, Encoding.Default);
                }
            }).BeginInvoke(message, null, null);
        }

        public static void ThreadInfo(String message)
        {
            new Action<String>((b) =>
            {
                lock (Logger.SERVICE_THREAD_PATH)
                {
                    String text = String.Format("[{0:dd-MM-yyyy HH:mm:ss.fff}] {1}\r\n", DateTime.Now, message);
                    File.AppendAllText(Logger.SERVICE_THREAD_PATH, text, Encoding.Default);
                }
            }).BeginInvoke(message, null, null);
        }

        public static void WcfServiceInfo(String message)
        {
            new Action<String>((b) =>
            {
                lock (Logger.WCF_SERVICE_PATH)
                {
                    String text = String.Format("[{0:dd-MM-yyyy HH:mm:ss.fff}] {1}\r\n", DateTime.Now, message);
                    File.AppendAllText(Logger.WCF_SERVICE_PATH, text, Encoding.Default);
                }
            }).BeginInvoke(message, null, null);
        }

        public static void PaymentError(String message)
        {
            new Action<String>((b) =>
            {
                lock (Logger.PAYMENT_ERROR_PATH)
                {
                    String text = String.Format("[{0:dd-MM-yyyy HH:mm:ss.fff}] {1}\r\n", DateTime.Now, message);
                    File.AppendAllText(Logger.PAYMENT_ERROR_PATH, text, Encoding.Default);
                }
            }).BeginInvoke(message, null, null);
        }

        /// <summary>
        /// Archives only the programmer and service thread logs; the exception, WCF, payment error
        /// and daily files are never moved. It takes the same path locks as Warn and ThreadInfo, so
        /// a move never overlaps a write to that file.
        /// </summary>
        public static void ArchiveLogs()
        {
            lock (PROGRAMMER_PATH)
            {
                try
                {
                    FileInfo programmerFile = new FileInfo(Logger.PROGRAMMER_PATH);
                    // Integer division means a file moves only at 4 MiB or more; a 3.9 MiB file
                    // gives 3, which is not greater than 3.
                    if (programmerFile.Exists && (programmerFile.Length / (1024 * 1024)) > 3)
                    {
                        String archive_file = String.Format("programmer_{0:ddMMyyy}.log", DateTime.Now);
                        String file = Path.Combine(Path.Combine(Logger.PATH, "History"), archive_file);
                        // If the History folder already has a file with the target name, MoveTo
                        // throws, the catch swallows it, and the log stays in place.
                        programmerFile.MoveTo(file);
                    }
                }
                catch
                {
                }
            }
            lock (SERVICE_THREAD_PATH)
            {
                try
                {
                    FileInfo serviceFile = new FileInfo(Logger.SERVICE_THREAD_PATH);
                    if (serviceFile.Exists && (serviceFile.Length / (1024 * 1024)) > 3)
                    {
                        String archive_file = String.Format("servicethread_{0:ddMMyyy}.log", DateTime.Now);
                        String file = Path.Combine(Path.Combine(Logger.PATH, "History"), archive_file);
                        serviceFile.MoveTo(file);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
