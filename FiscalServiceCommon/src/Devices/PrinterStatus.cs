namespace FiscalServiceCommon.Devices
{
    /// <summary>
    /// Делегат для события состояния принтера фискального регистратора
    /// </summary>
    public delegate void PrinterEventHandler(object sender, EventArgsPrinter e);

    /// <summary>
    /// Перечисление состояний принтера фискального регистратора
    /// </summary>
    public enum PrinterState : byte
    {
        /// <summary>
        /// Фискальный регистратор готов к работе
        /// </summary>
        Ok,

        /// <summary>Нет бумаги в аппарате</summary>
        NoPaper,

        /// <summary>Замятие в печатающем механизме</summary>
        PaperJam,

        /// <summary>Есть неисправность</summary>
        Other
    }

    /// <summary>Перечисление состояний принтера фискального регистратора</summary>
    public enum PrinterStatus : byte
    {
        /// <summary>Нет бумаги</summary>
        NotPaper,

        /// <summary>Скоро кончится бумага</summary>
        NearendPaper,

        /// <summary>Рулон бумаги не установлен</summary>
        NotMount,

        /// <summary>Замятие бумаги</summary>
        PaperJam,

        /// <summary>Принтер фискального регистратора исправен</summary>
        OK
    }
}
