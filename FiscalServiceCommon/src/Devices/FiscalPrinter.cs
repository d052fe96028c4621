namespace FiscalServiceCommon.Devices
{
    using System;
    using System.IO.Ports;
    using System.Xml.Serialization;
    using FiscalServiceCommon;

    /// <summary>
    /// Делегат для события состояния фискального регистратора
    /// </summary>
    public delegate void FiscalPrinterEventHandler(object sender, EventArgsFiscal e);

    /// <summary>
    /// Перечисление состояний фискального регистратора
    /// </summary>
    public enum FiscalState : byte
    {
        /// <summary>
        /// Фискальный регистратор готов к работе
        /// </summary>
        Ok,

        /// <summary>Смена не закрыта</summary>
        NotClosedSession,

        /// <summary>Чек не закрыт</summary>
        NotClosedCheck,

        /// <summary>Есть неисправность</summary>
        Other
    }

    /// <summary>
    /// Перечисление статусов фискального регистратора
    /// </summary>
    public enum FiscalStatus : byte
    {
        /// <summary>Фискальный регистратор готов к работе</summary>
        OK,

        /// <summary>Смена не закрыта</summary>
        NotClosedSession,

        /// <summary>Чек не закрыт</summary>
        NotClosedCheck,

        /// <summary>Есть неисправность</summary>
        Other
    }

    /// <summary>
    /// Интерфейс для управления фискальным регистратором
    /// </summary>
    public interface IFiscalPrinter
    {
        /// <summary>COM порт, к которому подключен фискальный регистратор</summary>
        SerialPort Port { get; set; }

        /// <summary>Показывает или задает готовность фискального регистратора к работе</summary>
        bool IsConnected { get; set; }

        /// <summary>Показывает или задает, выполняет ли фискальный регистратор какие либо действия</summary>
        bool IsBusy { get; set; }

        /// <summary>Показывает или задает относительный номер фискального регистратора, с которым работает программа</summary>
        int Number { get; set; }

        /// <summary>Получает название аппарата</summary>
        string DeviceName { get; }

        /// <summary>Получает ревизию (версию) аппарата</summary>
        string Soft { get; }

        /// <summary>Показывает фискальность аппарата</summary>
        bool IsFiscal { get; }

        /// <summary>Получает заводской номер аппарата</summary>
        long SerialNumber { get; }

        /// <summary>Получает номер аппарата в ЭКЛЗ</summary>
        long Eklz { get; }

        /// <summary>Получает состояние аппарата</summary>
        FiscalState FiscalState { get; }

        /// <summary>Получает состояние принтера аппарата</summary>
        PrinterState PrinterState { get; }

        /// <summary>Получает или задает время снятия Z-отчета</summary>
        TimeSpan ZReportTime { get; set; }

        /// <summary>Получает или задает требуется ли снятие Z-отчета</summary>
        bool NeedZReport { get; set; }

        ///<summary>Получает последнюю ошибку в виде понятном для человека</summary>
        string LastErrorMessage { get; }

        ///<summary>Получает последнюю ошибку в виде кода конкретного типа ФР</summary>
        byte LastErrorByte { get; }
        
        /// <summary>Определяет и задает состояние аппарата
        /// Информация записывается в свойства FiscalState и PrinterState
        /// </summary>
        void GetCurrentState();

        /// <summary>Определяет и задает фискальное состояние аппарата
        /// Информация записывается в свойство FiscalState
        /// </summary>
        void GetCurrentFiscalState();

        /// <summary>Проверяет тип аппарата на текущем COM-порту</summary>
        /// <returns>Возвращает определился ли тип аппарата</returns>
        bool RecognizeDevice();

        /// <summary>Выполняет инициализацию аппарата</summary>
        void Init();

        /// <summary>Получает номер ЭКЛ</summary>
        /// <param name="eklz">Номер ЭКЛ</param>
        /// <returns>Успешно ли выполнение метода</returns>
        bool GetEklz(out long eklz);

        /// <summary>Открывает чек продажи</summary>
        /// <param name="test">Тестовый чек для рекламации</param>
        /// <returns>Успешно ли выполнение метода</returns>
        bool OpenCheck(bool test);

        /// <summary>Формирует строку суммы прихода</summary>
        /// <param name="AmountFrom">Сумма прихода</param>
        /// <returns>Успешно ли выполнение метода</returns>
        bool Payment(decimal AmountFrom);

        /// <summary>Закрывает чек</summary>
        /// <returns>Успешно ли выполнение метода</returns>
        bool CloseCheck();

        /// <summary>Отменяет чек</summary>
        /// <returns>Успешно ли выполнение метода</returns>
        bool CancelCheck();

        /// <summary>Получает номер последнего кассового документа, напечатанного на фискальном регистраторе</summary>
        /// <param name="kpkNumber">Номер последнего кассового документа</param>
        /// <returns>Успешно ли выполнение метода</returns>
        bool GetLastKPK(out long kpkNumber);

        /// <summary>Получение данных из архива по указанному номеру документа</summary>
        /// <param name="numberKPK">Номер запрашиваемого документа</param>
        /// <param name="sn">Выходной параметр, содержит заводской номер аппарата</param>
        /// <param name="inn">Выходной параметр, содержит ИНН</param>
        /// <param name="eklz">Выходной параметр, содержит номер ЭКЛЗ</param>
        /// <param name="valueKPK">Выходной параметр, содержит тип документа</param>
        /// <param name="docDate">Выходной параметр, содержит дату создания документа</param>
        /// <param name="docSum">Выходной параметр, содержит сумму документа</param>
        /// <returns>Успешно ли выполнение метода</returns>
        bool GetEklzDocument(long numberKPK, out long sn, out long inn, out long eklz, out long valueKPK, out DateTime docDate, out decimal docSum);

        /// <summary>Получить номер чека и номер документа</summary>
        /// <param name="checkNumber">Выходной параметр, содержит номер последнего напечатанного чека</param>
        /// <param name="docNumber">Выходной параметр, содержит номер последнего напечатанного документа</param>
        /// <returns>Успешно ли выполнение метода</returns>
        bool GetCheckAndDocNumber(out long checkNumber, out long docNumber);

        /// <summary>Включить/Выключить буфер Z-отчета</summary>
        /// <param name="useBuffer">Включить/Выключить использование буфера</param>
        /// <param name="freeBufferLength">Выходной параметр, содержит длину свободной части буфера</param>
        /// <returns>Успешно ли выполнение метода</returns>
        bool SetZReportBuffer(bool useBuffer, out int freeBufferLength);

        /// <summary>
        /// Снять Z-отчет
        /// </summary>
        /// <returns>Успешно ли выполнение метода</returns>
        bool ZReport();

        /// <summary>
        /// Снять X-отчет
        /// </summary>
        /// <returns>Успешно ли выполнение метода</returns>
        bool XReport();
    }
}
