namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Requests
{
    /// <summary>
    /// Контекст состояния экземпляра приложения
    /// </summary>
    public class InfoRequest
    {
        /// <summary>
        /// Получение контекста состояния экземпляра приложения. Позволяет не запрашивать снова данные состояния, полученные экземпляром приложения.
        /// </summary>
        public string InstanceId { get; set; }
        /// <summary>
        /// Идентификатор Api-токена
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        ///  Установка и первоначальное подключение экземпляра приложения.
        /// </summary>
        public string PlatformId { get; set; }

    }
}
