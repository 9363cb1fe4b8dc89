namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Responses
{
    /// <summary>
    /// Контекст экземпляра приложения на основе значений, полученных в последний раз экземпляром приложения, остался неизменным.
    /// </summary>
    public class TokenResponse
    {
        /// <summary>
        /// Состояние в виде Json-строки.
        /// </summary>
        public string State { get; set; }
        /// <summary>
        /// Пройдена ли аутентификация 
        /// </summary>
        public bool IsAuthenticated { get; set; }
        /// <summary>
        /// Идентификатор Api-токена
        /// </summary>
        public string Token { get; set; } = string.Empty;
        /// <summary>
        /// Идентификатор часового пояса, указывающий правило перевода часов и календарь для него.
        /// Пример: "Europe/Berlin", "Europe/Moscow", "America/Anchorage"
        /// </summary>
        public string TimeZoneId { get; set; } = string.Empty; 
    }
}
