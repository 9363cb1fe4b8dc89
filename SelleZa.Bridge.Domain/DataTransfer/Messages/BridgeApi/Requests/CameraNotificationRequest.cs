namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Requests
{
    /// <summary>
    /// Установка активной камеры и снимка для формирования "основного" состояния со стороны компьютера управления.
    /// </summary>
    public class CameraNotificationRequest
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
        /// Идентификатор выбранной пользователем камеры (или автоматически выбранной при отсутствии пользовательской) 
        /// </summary>
        public string CameraId { get; set; }

        /// <summary>
        ///  Идентификатор последнего выбранного и отображаемого пользователю снимка камеры.
        /// </summary>
        public string SnapshotId { get; set; }

    }
}
