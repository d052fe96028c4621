// Stand-in for the processing centre (ПЦ): serves IFiscalPingService on a localhost address.
// It accepts the server id, login and password MD5 it is started with: Test checks the
// request's signature as SecurityHelper.GetPingSign makes it, Ping prints the server and
// register info it gets and answers true for the known server id only.
// Usage: PingServiceStub.exe <server id> <login> <password MD5> [address]
using System;
using System.ServiceModel;
using System.Threading;
using FiscalService;
using FiscalServiceCommon.FiscalCallbackService;

namespace PingServiceStub
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class PingService : IFiscalPingService
    {
        readonly long serverId;
        readonly string login, passwordMd5;

        public PingService(long serverId, string login, string passwordMd5)
        {
            this.serverId = serverId;
            this.login = login;
            this.passwordMd5 = passwordMd5;
        }

        public bool Test(out string info, long ServerId, string Person, string guid, string auth)
        {
            bool known = ServerId == serverId && Person == login
                         && auth == SecurityHelper.GetPingSign(ServerId, Person, guid, passwordMd5);
            info = known ? "Соединение с сервером ПЦ установлено" : "Ошибка. Неверные учетные данные сервера";
            Console.WriteLine("Test: server {0}, login {1}: {2}", ServerId, Person, info);
            return known;
        }

        public bool Ping(long ServerId, FiscalServerInfo pingInfo, FiscalRegisterInfo[] printers)
        {
            Console.WriteLine("Ping: server {0}, state {1}, last check {2}, in queue {3}, today {4}/{5}",
                ServerId, pingInfo.CommonServerState, pingInfo.LastFiscalCheck, pingInfo.PaymentsInQueue,
                pingInfo.PaymentsSuccessToday, pingInfo.PaymentsTotalToday);
            foreach (FiscalRegisterInfo r in printers ?? new FiscalRegisterInfo[0])
            {
                Console.WriteLine("  ФР #{0}: {1}, serial {2}, printer state {3}, fiscal state {4}",
                    r.Number, r.Name, r.SerialNumber, r.PrinterState, r.FiscalState);
            }
            return ServerId == serverId;
        }

        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: PingServiceStub.exe <server id> <login> <password MD5> [address]");
                return;
            }
            string address = args.Length > 3 ? args[3] : "http://localhost:8734/FiscalPingService";
            ServiceHost host = new ServiceHost(new PingService(long.Parse(args[0]), args[1], args[2]));
            host.AddServiceEndpoint(typeof(IFiscalPingService), new BasicHttpBinding(), address);
            host.Open();
            Console.WriteLine("Processing-centre stand-in listens on " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
