namespace Resto.Front.Api.GlobalPayEU {
    using Exceptions;
    using System;

    /// <summary>
    /// Класс, содержащий методы-расширения для <see cref="IOperationService"/>.
    /// </summary>
    internal static class OperationServiceExtensions
    {
        /// <summary>
        /// Пин-код пользователя "Плагин", необходимый для получения учетных данных и операций со скрытыми элементами меню.
        /// </summary>
        private const string Pin = "<PLUGIN_USER_PIN>";

        /// <summary>
        /// Получает учетные данные для выполнения операций с панелью администратора.
        /// </summary>
        /// <param name="operationService">Выполняемая операция.</param>
        public static Resto.Front.Api.Data.Security.ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException("operationService");
            }

            try
            {
                // Authenticates as the plugin user by a fixed pin; an authentication failure is
                // logged and rethrown with its original stack.
                return operationService.AuthenticateByPin(Pin);
            }
            catch (AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                throw;
            }
        }

    }
}
