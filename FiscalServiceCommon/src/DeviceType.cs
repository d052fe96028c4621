namespace FiscalServiceCommon
{
    using System.Xml.Serialization;

    /// <summary>
    /// Типы фискальных регистраторов
    /// </summary>
    [System.Serializable]
    public enum DeviceType
    {
        /// <remarks/>
        [XmlEnum("1")]
        Atol = 1
        , /// <remarks/>
        /// <summary>
        /// XmlSerializer writes and reads "2" here instead of the name "Shtrich".
        /// </summary>
        [XmlEnum("2")]
        Shtrich = 2
    }
}
