/*
 * Carries the custom flag that lets CanPaySilently allow silent payment.
 */
using System;
using Resto.Front.Api.GlobalPayEU.PaymentProcessor;

namespace Resto.Front.Api.GlobalPayEU.PaymentProcessor
{
    [Serializable]
    public class PaymentAdditionalData
    {
        public Boolean SilentPay { get; set; }
    }
}
