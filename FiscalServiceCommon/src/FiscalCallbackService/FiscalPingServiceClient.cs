namespace FiscalServiceCommon.FiscalCallbackService
{
    using System.ServiceModel;

    /// <summary>
    /// Client of the processing centre; the endpoint comes from the configuration named by the
    /// contract, FiscalCallbackService.IFiscalPingService.
    /// </summary>
    public class FiscalPingServiceClient : ClientBase<IFiscalPingService>, IFiscalPingService
    {
        public FiscalPingServiceClient()
        {
        }

        public bool Ping(long ServerId, FiscalServerInfo pingInfo, FiscalRegisterInfo[] printers)
        {
            return Channel.Ping(ServerId, pingInfo, printers);
        }

        public bool Test(out string info, long ServerId, string Person, string guid, string auth)
        {
            return Channel.Test(out info, ServerId, Person, guid, auth);
        }
    }
}
