using SelleZa.Bridge.Domain.Attributes;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses
{
    /// <summary>
    /// Codes are explicit numbers. Renumbering a member changes what every stored or transmitted
    /// value means.
    /// </summary>
    public enum RequestResult
    {
        /// <summary>
        /// Результат запроса не выбран
        /// </summary>
        [Description("Результат не задан")]
        NotSet = 0,

        /// <summary>
        /// Успешное выполнение запроса
        /// </summary>
        [Description("Успешное выполнение запроса")]
        Success = 1000,

        /// <summary>
        /// Некорректный пароль
        /// </summary>
        [Description("Некорректный пароль")]
        IncorrectPassword = 2301,
         
        /// <summary>
        /// Некорректный токен аутентификации
        /// </summary>
        [Description("Некорректный токен аутентификации")]
        IncorrectToken = 2302,
 
    }
}
