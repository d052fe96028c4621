/*
 * Describes the service's XML configuration as read and written by XmlSerializer. A Settings root
 * holds one Credential element and one Fiscal element, and each repeated Device element under
 * Fiscal becomes one entry of the Devices array. Scalar values are stored as XML attributes.
 */
namespace FiscalServiceCommon
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class Device
    {
        [XmlAttribute(AttributeName="BaudRate")]
        public virtual int BaudRate { get; set; }

        [XmlAttribute(AttributeName="ComPort")]
        public virtual string ComPort { get; set; }

        [XmlAttribute(AttributeName="DevType")]
        public virtual DeviceType DevType { get; set; }

        /// <summary>
        /// Parses ZReportTime with TimeSpan.Parse, so "23:30" gives 23 hours 30 minutes. An empty,
        /// missing or unparsable value returns TimeSpan.Zero, which cannot be told apart from a
        /// configured midnight.
        /// </summary>
        public TimeSpan GetZReportTime()
        {
            try
            {
                if (!string.IsNullOrEmpty(this.ZReportTime))
                {
                    return TimeSpan.Parse(this.ZReportTime);
                }
            }
            catch
            {
            }
            return TimeSpan.Zero;
        }

        [XmlAttribute("LastZReportDate")]
        public virtual System.DateTime LastZReportDate { get; set; }

        [XmlAttribute(AttributeName="Number")]
        public virtual int Number { get; set; }

        /// <summary>
        /// Builds a one-line label from the number, device family, port and baud rate. One
        /// DeviceType value gets its own family label, and every other value shares the second
        /// label.
        /// </summary>
        public override string ToString()
        {
            string devType;
            if (this.DevType == DeviceType.Atol)
            {
                devType = "PayKiosk";
            }
            else
            {
                devType = "Штрих";
            }
            return string.Format("{0}. {1} - {2}, {3} бод", this.Number, devType, this.ComPort, this.BaudRate);
        }

        [XmlAttribute(AttributeName="ZReportTime")]
        public virtual string ZReportTime { get; set; }
    }

    [Serializable]
    public class Fiscal
    {
        /// <summary>
        /// Putting XmlElement on an array places the Device elements directly under Fiscal, with no
        /// wrapping element.
        /// </summary>
        [XmlElement(ElementName="Device")]
        public virtual Device[] Devices { get; set; }
    }

    [Serializable]
    public class Credential
    {
        /// <summary>
        /// Login and password start as empty strings, so an element without these attributes reads
        /// back as empty rather than null.
        /// </summary>
        private string _login = string.Empty;
        private long _serverId;
        private string _password = string.Empty;

        [XmlAttribute(AttributeName="Login")]
        public virtual string Login
        {
            get => 
                this._login;
            set => 
                this._login = value;
        }

        [XmlAttribute(AttributeName="Password")]
        public virtual string Password
        {
            get => 
                this._password;
            set => 
                this._password = value;
        }

        [XmlAttribute(AttributeName="ServerId")]
        public virtual long ServerId
        {
            get => 
                this._serverId;
            set => 
                this._serverId = value;
        }
    }

    [XmlRoot]
    public class Settings
    {
        [XmlElement(ElementName="Credential")]
        public virtual Credential Credential { get; set; }

        [XmlElement(ElementName="Fiscal")]
        public virtual Fiscal Fiscal { get; set; }
    }
}
