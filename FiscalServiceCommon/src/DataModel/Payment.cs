/*
 * Holds one PAYMENT table row as filled by DataBaseManager.GetPaymentFromReader. CheckDate and
 * StateDate are nullable because those columns stay NULL until PaymentUpdate writes them. State
 * holds the pstate code listed in the PSTATE table.
 */
using System;

namespace FiscalServiceCommon.DataModel
{
    public class Payment
    {
        public Int64 Id { get; set; }

        public Int64 Terminal { get; set; }

        public Int64 Transaction { get; set; }

        public DateTime PaymentDate { get; set; }

        public Decimal Sum { get; set; }

        public DateTime? CheckDate { get; set; }
        
        public Int64 DocumentNumber { get; set; }

        public Int64 CheckNumber { get; set; }

        public Int64 KpkNumber { get; set; }

        public Int64 KpkValue { get; set; }

        public Int64 Inn { get; set; }

        public Int64 Eklz { get; set; }

        public Int64 SerialNumber { get; set; }

        public Int32 State { get; set; }

        public DateTime? StateDate { get; set; }

        public Int32 ErrorCode { get; set; }
    }
}
