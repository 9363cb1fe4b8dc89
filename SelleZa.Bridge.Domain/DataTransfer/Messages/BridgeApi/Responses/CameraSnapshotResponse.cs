using SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Responses
{
    /// <summary>
    /// Контекст снимка камеры на основе значений, полученных в последний раз экземпляром приложения, остался неизменным.
    /// </summary>
    public class CameraSnapshotResponse
    {
        /// <summary>
        /// Состояние в виде Json-строки.
        /// </summary>
        public string State { get; set; }
        /// <summary>
        /// Полный URL-адрес снимка.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Пройдена ли аутентификация 
        /// </summary>
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// Является ли обязательным прохождение аутентификации для получения данных из состояния
        /// </summary>
        public bool AuthRequired { get; set; } = true;
 
    }
}
