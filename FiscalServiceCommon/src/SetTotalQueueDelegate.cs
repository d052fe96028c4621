namespace FiscalServiceCommon
{
    /// <summary>
    /// Делегат для передачи сообщения о состоянии очереди
    /// </summary>
    public delegate void SetTotalQueueDelegate(string message);
}
