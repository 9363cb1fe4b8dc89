namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses
{
    /// <summary>
    /// Ответ с данными Api-токена.
    /// </summary>
    public class TokenResponse: AppMessageBase
    {
        /// <summary>
        /// Токен
        /// </summary>
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// Идентификатор часового пояса, указывающий правило перевода часов и календарь для него.
        /// Пример: "Europe/Berlin", "Europe/Moscow", "America/Anchorage"
        /// </summary>
        public string TimeZoneId { get; set; } = string.Empty;
    }
}
