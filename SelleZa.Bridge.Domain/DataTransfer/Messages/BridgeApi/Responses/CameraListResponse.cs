using System.Collections.Generic;
using SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Responses
{
    /// <summary>
    /// Контекст состояния экземпляра приложения на основе значений, полученных в последний раз экземпляром приложения, остался неизменным.
    /// </summary>
    public class CameraListResponse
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
        /// Список камер.
        /// </summary>
        public List<Camera> Cameras { get; set; } = new List<Camera>();

        /// <summary>
        /// Является ли обязательным прохождение аутентификации для получения данных из состояния
        /// </summary>
        public bool AuthRequired { get; set; } = true;
 
        /// <summary>
        /// Идентификатор часового пояса, указывающий правило перевода часов и календарь для него.
        /// Пример: "Europe/Berlin", "Europe/Moscow", "America/Anchorage"
        /// </summary>
        public string TimeZoneId { get; set; } = string.Empty;
    }
}
