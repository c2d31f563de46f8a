using System;

namespace Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models
{
    /// <summary>
    /// Дополнительные пользовательские данные.
    /// </summary>
    [Serializable]
    public class PaymentAdditionalData
    {
        /// <summary>
        /// Оплата без подтверждения.
        /// </summary>
        public bool SilentPay { get; set; }
    }
}
