namespace FiscalServiceCommon.FiscalCallbackService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FiscalServerInfo", Namespace="http://schemas.datacontract.org/2004/07/FiscalCallbackService")]
    [System.SerializableAttribute()]
    public class FiscalServerInfo : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CommonServerStateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime LastFiscalCheckField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PaymentsInQueueField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PaymentsSuccessTodayField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PaymentsTotalTodayField;
        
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
        public int CommonServerState {
            get {
                return this.CommonServerStateField;
            }
            set {
                if ((this.CommonServerStateField.Equals(value) != true)) {
                    this.CommonServerStateField = value;
                    this.RaisePropertyChanged("CommonServerState");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LastFiscalCheck {
            get {
                return this.LastFiscalCheckField;
            }
            set {
                if ((this.LastFiscalCheckField.Equals(value) != true)) {
                    this.LastFiscalCheckField = value;
                    this.RaisePropertyChanged("LastFiscalCheck");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PaymentsInQueue {
            get {
                return this.PaymentsInQueueField;
            }
            set {
                if ((this.PaymentsInQueueField.Equals(value) != true)) {
                    this.PaymentsInQueueField = value;
                    this.RaisePropertyChanged("PaymentsInQueue");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PaymentsSuccessToday {
            get {
                return this.PaymentsSuccessTodayField;
            }
            set {
                if ((this.PaymentsSuccessTodayField.Equals(value) != true)) {
                    this.PaymentsSuccessTodayField = value;
                    this.RaisePropertyChanged("PaymentsSuccessToday");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PaymentsTotalToday {
            get {
                return this.PaymentsTotalTodayField;
            }
            set {
                if ((this.PaymentsTotalTodayField.Equals(value) != true)) {
                    this.PaymentsTotalTodayField = value;
                    this.RaisePropertyChanged("PaymentsTotalToday");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
