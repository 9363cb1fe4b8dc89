using System;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses
{
    /// <summary>
    /// Ответ с данными о текущей дате и времени на стороне экземпляра приложения.
    /// </summary>
    public class CurrentDateTimeResponse : AppMessageBase
    {
        /// <summary>
        /// Текущее время в формате UTC
        /// </summary>
        public DateTime CurrentTime { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Идентификатор часового пояса, указывающий правило перевода часов и календарь для него.
        /// Пример: "Europe/Berlin", "Europe/Moscow", "America/Anchorage"
        /// </summary>
        public string TimeZoneId { get; set; }
    }
}
