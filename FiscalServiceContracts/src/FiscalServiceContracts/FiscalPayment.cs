using System;
using System.Runtime.Serialization;

namespace FiscalServiceContracts
{
    /// <summary>
    /// Only [DataMember] properties are sent, keyed by property name. Renaming or retyping one
    /// breaks the contract with the other side.
    /// </summary>
    [DataContract]
    public class FiscalPayment
    {
        //Суммы платежа
        [DataMember]
        public decimal Sum { get; set; }
        //Дата/время чека
        [DataMember]
        public DateTime CheckDate { get; set; }
        //Номер документа
        [DataMember]
        public long DocumentNumber { get; set; }
        //Порядковый номер чека в смене
        [DataMember]
        public long CheckNumber { get; set; }
        //Номер КПК
        [DataMember]
        public long KpkNumber { get; set; }
        //Значение КПК
        [DataMember]
        public long KpkValue { get; set; }
        //ИНН пользователя
        [DataMember]
        public long Inn { get; set; }
        [DataMember]
        public long Eklz { get; set; }
        //Заводской номер ККМ
        [DataMember]
        public long SerialNumber { get; set; }
    }
}
