using System;
using System.Collections.Generic;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses
{
    /// <summary>
    /// Ответ с данными конфигурации экземпляра приложения.
    /// </summary>
    public class ConfigurationResponse : AppMessageBase
    {
        /// <summary>
        /// Текущее время
        /// </summary>
        public DateTime CurrentTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Очень важное поле, в котором хранится информация о наборе камер в ответе.
        /// </summary>
        public List<Camera> Cameras { get; } = new List<Camera>();
        /// <summary>
        /// Идентификатор часового пояса, указывающий правило перевода часов и календарь для него.
        /// Пример: "Europe/Berlin", "Europe/Moscow", "America/Anchorage"
        /// </summary>
        public string TimeZoneId { get; set; } = string.Empty;
        /// <summary>
        /// Версия приложения.
        /// </summary>
        public string AssemblyVersion { get; set; } = string.Empty;

        /// <summary>
        /// Лицензионный ключ.
        /// </summary>
        public string LicenseKey { get; set; } = string.Empty;
    }
}
