namespace FiscalServiceCommon
{
    /// <summary>
    /// Статус выполнения Payment оплаты заказа для фискализации
    /// </summary>
    public enum FiscalPaymentState
    {
        /// <summary>Не было ни одного вызова</summary>
        NotWorked,

        /// <summary>Выполнено успешно</summary>
        Success,

        /// <summary>Произошла ошибка</summary>
        Error = 7,

        /// <summary>Оплата заказа была отменена</summary>
        Canceled = 10
    }
}
