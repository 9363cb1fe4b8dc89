 
namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Requests
{
    /// <summary>
    /// Контекст токена
    /// </summary>
    public class TokenRequest
    {
        /// <summary>
        /// Получение контекста состояния экземпляра приложения. Позволяет не запрашивать снова данные состояния, полученные экземпляром приложения.
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        ///  Пароль.
        /// </summary>
        public string Password { get; set; }
 
        /// <summary>
        ///  Установка и первоначальное подключение экземпляра приложения.
        /// </summary>
        public string PlatformId { get; set; }
    }
}
