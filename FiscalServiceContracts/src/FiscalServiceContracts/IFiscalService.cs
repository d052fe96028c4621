/*
 * The WCF contract: RegisterPayment is request-reply and returns a FiscalPayment plus an error
 * code.
 */
using System.ServiceModel;

namespace FiscalServiceContracts
{
    [ServiceContract]
    public interface IFiscalService
    {
        //Регистрация платежа
        [OperationContract]
        FiscalPayment RegisterPayment(
             long TerminalId, long Transaction, 
             decimal Sum, string guid, string auth, bool IsPriority,
             out int errorCode);

        /// <summary>
        /// One-way: the caller gets no reply or fault, so this method must return void.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void RegisterPayment2(long TerminalId, long Transaction, decimal Sum, string guid, string auth);
            
    }

   
}
