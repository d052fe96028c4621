/*
 * A WCF client proxy for the fiscal service contract. The constructors pick how the endpoint is
 * configured. Each operation passes its arguments unchanged to the channel that ClientBase
 * creates. RegisterPayment waits for a reply and an error code, while RegisterPayment2 sends its
 * message without one.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using FiscalServiceContracts;

namespace FiscalService
{
    public class FiscalServiceClient : ClientBase<IFiscalService>, IFiscalService
    {
        public FiscalServiceClient()
        {
        }
        public FiscalServiceClient(string endpoint) : base(endpoint)
        {
        }
        public FiscalServiceClient(string endpointConfigurationName, string remoteAddress) :
            base(endpointConfigurationName, remoteAddress)
        {
        }  

        #region IFiscalService Members
        public  FiscalPayment RegisterPayment(
                long TerminalId, long Transaction, 
                decimal Sum, string guid, string auth, bool IsPriority,
                out int errorCode)
        {
            errorCode = 0;
            // The channel call sets errorCode to the value the service returns, replacing the zero
            // set above.
            return Channel.RegisterPayment(TerminalId, Transaction, Sum, guid, auth, IsPriority, out errorCode);
        }
         public void RegisterPayment2(long TerminalId, long Transaction, decimal Sum, string guid, string auth)
        {
            Channel.RegisterPayment2(TerminalId, Transaction, Sum,  guid,  auth);
        }
        #endregion
    }
}
