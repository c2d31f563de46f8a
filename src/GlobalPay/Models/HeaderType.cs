using System;

namespace Resto.Front.Api.GlobalPayEU.GlobalPay.Models
{
    /// <summary>
    /// Описывает заголовок сообщения.
    /// </summary>
    public class HeaderType
    {
        /// <summary>
        /// Внутренний уникальный номер терминала.
        /// </summary>
        public string TerminalId { get; set; }

        /// <summary>
        /// Дата и время сообщения.
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Константа которая обозначает тип протокола.
        /// </summary>
        public string ProtocolType = "B0";

        /// <summary>
        /// Константа которая обозначает версию протокола.
        /// </summary>
        public string ProtocolVersion = "01";

        /// <summary>
        /// Запрос отображения статистики.
        /// </summary>
        public string Tags = "0000";
    }
}
