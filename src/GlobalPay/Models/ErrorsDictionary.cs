/*
 * Maps terminal result codes, written as zero-padded three-digit strings, to English error texts.
 * GetErrorMessageByCode looks a code up by exact, case-sensitive string match and returns "Unknown
 * error" for any code not in the table, so "50" or " 050" do not find the "050" entry.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GlobalPayEU.GlobalPay.Models
{
    /// <summary>
    /// Описывает ошибки.
    /// </summary>
    internal static class ErrorsDictionary
    {
        /// <summary>
        /// Возвращает текст ошибки по её коду.
        /// </summary>
        /// <param name="errorCode">Код ошибки.</param>
        /// <returns>Текст ошибки.</returns>
        public static string GetErrorMessageByCode(string errorCode)
        {
            // Try to find error message in table with exactly match 
            return !ErrorMessages.TryGetValue(errorCode, out string msg) ? "Unknown error" : msg;
        }

        /// <summary>
        /// The collection initializer calls Add for each pair, so a repeated key would throw while
        /// the static fields are initialised, and the class would fail on its first use.
        /// </summary>
        private static readonly Dictionary<string, string> ErrorMessages = new Dictionary<string, string>
        {
            {"050", "General processing error"},
            {"051", "Unable to connect with Central Systems"},
            {"053", "A response from the Central System was not delivered"},
            {"055", "Declined by chip card without authorization"},
            {"056", "Declined by authorization host (online transaction)"},
            {"060", "Transaction was cancelled by the operator"},
            {"061", "Transaction was cancelled by the customer"},
            {"062", "Customer rejected transaction due to amount"},
            {"063", "Processing exceeded the designated time limit"},
            {"070", "Transaction was not cancelled"},
            {"071", "Currency not supported (Multicurrency)"},
            {"080", "No paper in the internal printer"},
            {"100", "Transaction not supported or not allowed"},
            {"101", "Invalid card"},
            {"103", "Error in message format (protocol error) *"},
            {"106", "Error in message CRC (protocol error) *"},
            {"107", "Error in MAC (protocol error) *"},
            {"108", "Terminal Busy (protocol error) *"},
            {"110", "The amount is not allowed"},
            {"160", "Totals on ECR, POST are equal, on AC finished with error"},
            {"161", "Totals on ECR, POST are not equal, on AC finished with error"},
            {"200", "Mandatory field missing in request message"},
            {"500", "Internal application Error"}
        };
    }
}
