namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Responses
{
    /// <summary>
    /// Контекст экземпляра приложения на основе значений, полученных в последний раз экземпляром приложения, остался неизменным.
    /// </summary>
    public class LiveStreamResponse
    {
        /// <summary>
        /// Состояние в виде Json-строки.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Текущий live-поток.
        /// </summary>
        public Models.LiveStream Stream { get; set; }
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
