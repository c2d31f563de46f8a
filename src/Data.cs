/*
 * Carries the values a payment returns: reversal data, cancellation data and receipt text.
 */
namespace Resto.Front.Api.GlobalPayEU {
    public class Data {
        public string reversal_data { get; set; }
        public string cancellation_data { get; set; }
        public string receipt { get; set; }
    }
}
