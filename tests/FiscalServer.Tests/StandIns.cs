using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FiscalHost;
using FiscalService;
using FiscalServiceCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FiscalServer.Tests
{
    [CollectionDefinition("Fiscal server")]
    public class FiscalServerCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// The program's folder (settings.xml, db, Logs) is the test output folder. Starts socat, the
    /// register stand-in on the pseudo-terminal linked as Port and the processing-centre stand-in.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string Port = "/dev/ttyUSB9";
        public const long ServerId = 1001;
        public const string Login = "kiosk";
        public const string ClearPassword = "12345";
        // Numbers whose BCD bytes are DLE and ETX, so that replies carry escaped bytes.
        public const long Serial = 10031003, Inn = 770110031003, Eklz = 1003100310;

        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly App App = new App();
        public readonly ListBox UserLog = new ListBox();
        public readonly StatusStrip Strip = new StatusStrip();
        public readonly List<string> QueueTexts = new List<string>();

        private readonly List<Process> processes = new List<Process>();
        private readonly List<string> printed = new List<string>();
        private Process register;
        private bool started;

        public StandIns()
        {
            foreach (string d in new[] { "db", "Logs" })
            {
                if (Directory.Exists(Path.Combine(Dir, d)))
                    Directory.Delete(Path.Combine(Dir, d), true);
            }
            // The logger is first used from another folder, as when the program runs as a service.
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();
            Logger.ArchiveLogs();
            Environment.CurrentDirectory = current;
            File.WriteAllText(Path.Combine(Dir, "settings.xml"), string.Format(
                "<Settings><Credential ServerId=\"{0}\" Login=\"{1}\" Password=\"{2}\" /><Fiscal>" +
                "<Device Number=\"1\" ComPort=\"{3}\" BaudRate=\"9600\" DevType=\"1\" ZReportTime=\"00:00\" LastZReportDate=\"{4:s}\" />" +
                "</Fiscal></Settings>", ServerId, Login, SecurityHelper.Get_MD5(ClearPassword), Port, DateTime.Today.AddDays(-1)));

            register = StartRegister(Port, "register-pty", Serial);
            Start("mono", string.Format("PingServiceStub.exe {0} {1} {2} http://localhost:8744/FiscalPingService",
                ServerId, Login, SecurityHelper.Get_MD5(ClearPassword)));
            WaitPrinted(0, l => l.StartsWith("Processing-centre stand-in listens"));

            Strip.Items.Add("Очередь");
            Strip.Items.Add("0/0/0");
            Strip.Items[1].TextChanged += (s, e) => { lock (QueueTexts) QueueTexts.Add(Strip.Items[1].Text); };
            App.LoggingListBox = UserLog;
            App.ParentPanel = new Panel();
            App.TotalStatusStrip = Strip;
        }

        /// <summary>Links a pseudo-terminal pair made by socat as the two paths.</summary>
        public Process Socat(string a, string b)
        {
            File.Delete(a);
            File.Delete(b);
            Process p = Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", a, b));
            for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++)
                Thread.Sleep(50);
            return p;
        }

        /// <summary>Starts a register stand-in on a pseudo-terminal pair linked as the port.</summary>
        public Process StartRegister(string port, string pty, long serial)
        {
            pty = Path.Combine(Dir, pty);
            Socat(port, pty);
            int from = PrintedCount;
            Process p = Start("mono", string.Format("RegisterStub.exe {0} {1} {2} {3}", pty, serial, Inn, Eklz));
            WaitPrinted(from, l => l.StartsWith("Register stand-in: ККМ " + serial));
            return p;
        }

        private Process Start(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            Process p = Process.Start(psi);
            p.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                    return;
                lock (printed)
                {
                    printed.Add(e.Data);
                    Monitor.PulseAll(printed);
                }
            };
            p.BeginOutputReadLine();
            processes.Add(p);
            return p;
        }

        /// <summary>Count of the lines the stand-ins printed so far.</summary>
        public int PrintedCount
        {
            get { lock (printed) return printed.Count; }
        }

        /// <summary>Waits for a printed line from the index on; returns its index.</summary>
        public int WaitPrinted(int from, Func<string, bool> match, int timeout = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            lock (printed)
            {
                while (true)
                {
                    for (int i = from; i < printed.Count; i++)
                    {
                        if (match(printed[i]))
                            return i;
                    }
                    TimeSpan left = end - DateTime.Now;
                    Assert.True(left > TimeSpan.Zero, "Not printed by the stand-ins; they printed:\n" + string.Join("\n", printed.Skip(from)));
                    Monitor.Wait(printed, left);
                }
            }
        }

        public string[] Printed(int from)
        {
            lock (printed) return printed.Skip(from).ToArray();
        }

        /// <summary>
        /// Polls a condition on what another thread writes; a read that meets a write is repeated.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 200; i++, Thread.Sleep(50))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (InvalidOperationException)
                {
                }
            }
            Assert.True(condition());
        }

        /// <summary>Sets a condition of the register stand-in by a line on its input.</summary>
        public void Condition(string line)
        {
            int from = PrintedCount;
            register.StandardInput.WriteLine(line);
            register.StandardInput.Flush();
            WaitPrinted(from, l => l == "# condition: " + line);
        }

        /// <summary>The start sequence as the main form runs it, up to the worker threads.</summary>
        public bool[] Start()
        {
            started = true;
            FiscalizationService.SignalToRun();
            return new[] { App.CheckDataBaseEngine(), App.CheckSettings(), MainForm.WithoutSynchronizationContext(App.TestKitConnection), App.InitPrinters(),
                           App.RunWorkThreads() };
        }

        /// <summary>
        /// Starts again with these devices in the settings, runs the body, then stops and puts the
        /// settings' devices back.
        /// </summary>
        public void StartWith(Device[] devices, Action body)
        {
            Fiscal fiscal = FiscalSettingManager.Instance.Settings.Fiscal;
            Device[] saved = fiscal.Devices;
            fiscal.Devices = devices;
            Stop();
            try
            {
                Assert.All(Start(), Assert.True);
                body();
            }
            finally
            {
                App.StopServiceTimer();
                fiscal.Devices = saved;
                Stop();
            }
        }

        public void EnsureStarted()
        {
            if (!started)
                Assert.All(Start(), Assert.True);
        }

        public void Stop()
        {
            FiscalizationService.SignalToStop();
            FiscalWorkerCore.Instance.CorrectTerminate();
            started = false;
        }

        /// <summary>Queues a task and waits for it as App.ExecuteTask does, with a time limit.</summary>
        public T Run<T>(T task) where T : BaseTask
        {
            EnsureStarted();
            lock (task)
            {
                FiscalWorkerCore.Instance.PutTaskInQueue(task);
                while (!task.IsFinished && !task.IsCancelled && Monitor.Wait(task, 15000))
                {
                }
            }
            Assert.True(task.IsFinished, task.UserInfo + " did not finish");
            return task;
        }

        public void Dispose()
        {
            if (started)
                Stop();
            foreach (Process p in processes)
            {
                try
                {
                    p.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
