namespace Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models
{
    /// <summary>
    /// Fields are strings as they come from the terminal messages; no parsing is done here.
    /// </summary>
    internal class TransactionState
    {
        /// <summary>
        /// Дата и время сообщения.
        /// </summary>
        public string DateTime { get; set; }

        /// <summary>
        /// Тип операции.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Внутренний уникальный номер терминала.
        /// </summary>
        public string TerminalId { get; set; }

        /// <summary>
        /// Идентификатор заказа.
        /// </summary>
        public string OrderId { get; set; }
    }
}
