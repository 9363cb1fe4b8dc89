using System;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Requests
{
    /// <summary>
    /// Рукопожатие
    /// </summary>
    public class HandshakeRequest : AppMessageBase
    {
        /// <summary>
        /// Необходимо ли аутентифицировать доступ к серверу.
        /// </summary>
        public Boolean AuthRequired { get; set; }
        /// <summary>
        /// Идентификатор часового пояса, указывающий правило перевода часов и календарь для него.
        /// Пример: "Europe/Berlin", "Europe/Moscow", "America/Anchorage"
        /// </summary>
        public string TimeZoneId { get; set; } = string.Empty;
    }
}
