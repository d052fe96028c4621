/*
 * Carries one fiscal register's number, serial number, name and two state codes to the processing
 * centre, which takes an array of them in Ping. The DataContract name and namespace must match
 * what the service expects for the members to bind. Through IExtensibleDataObject, members the
 * service sends that this class lacks are kept in ExtensionData and written back out.
 */
namespace FiscalServiceCommon.FiscalCallbackService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="FiscalRegisterInfo", Namespace="http://schemas.datacontract.org/2004/07/FiscalCallbackService")]
    [System.SerializableAttribute()]
    public class FiscalRegisterInfo : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        /// <summary>
        /// Excluded from binary serialization under [Serializable]; the data-contract serializer
        /// reaches it through the interface instead.
        /// </summary>
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Number { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long SerialNumber { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PrinterState { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FiscalState { get; set; }
    }
}
