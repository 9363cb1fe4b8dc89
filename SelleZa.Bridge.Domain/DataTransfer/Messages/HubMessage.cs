namespace SelleZa.Bridge.Domain.DataTransfer.Messages
{
    /// <summary>
    /// Сообщения, отправляемые хабом (хаб как отправитель). То есть, сообщения, которые вызывает у клиенту (веб-панели или десктопном приложении) наш проект SelleZa.Bridge.Hubs. 
    /// </summary>
    public class HubMessage
    {
        /// <summary>
        /// Отобразить сообщение на контроллере.
        /// </summary>
        public const string DisplayMessage = "DisplayMessage";

        /// <summary>
        /// Данная команда - проверка связи. 
        /// </summary>
        public const string GetTestFile = "GetTestFile";

        /// <summary>
        /// Получить снимок.
        /// </summary>
        public const string GetSnapshot = "GetSnapshot";

        /// <summary>
        /// Получить текущие дату и время.
        /// </summary>
        public const string GetCurrentDateTime = "GetCurrentDateTime";
        /// <summary>
        /// Получить конфигурацию.
        /// </summary>
        public const string GetConfiguration = "GetConfiguration";
        /// <summary>
        /// Получить Api-токен.
        /// </summary>
        public const string GetToken = "GetToken";

        /// <summary>
        /// Получить live-поток (ссылку на live-поток).
        /// </summary>
        public const string GetLiveStream = "GetLiveStream";
    }
}
