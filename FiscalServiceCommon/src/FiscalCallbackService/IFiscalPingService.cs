namespace FiscalServiceCommon.FiscalCallbackService
{
    using System.CodeDom.Compiler;
    using System.ServiceModel;

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName = "FiscalCallbackService.IFiscalPingService")]
    public interface IFiscalPingService
    {
        [OperationContractAttribute(Action = "http://tempuri.org/IFiscalPingService/Ping", ReplyAction = "http://tempuri.org/IFiscalPingService/PingResponse")]
        bool Ping(long ServerId, FiscalServerInfo pingInfo, FiscalRegisterInfo[] printers);

        [OperationContractAttribute(Action = "http://tempuri.org/IFiscalPingService/Test", ReplyAction = "http://tempuri.org/IFiscalPingService/TestResponse")]
        bool Test(out string info, long ServerId, string Person, string guid, string auth);
    }
}
