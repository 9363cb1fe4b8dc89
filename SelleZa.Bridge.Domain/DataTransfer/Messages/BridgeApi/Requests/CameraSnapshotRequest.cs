namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Requests
{
    /// <summary>
    /// Carries InstanceId, Token and PlatformId like InfoRequest. The camera field here is
    /// SelectedCamera, whereas LiveStreamRequest uses CameraId.
    /// </summary>
    public class CameraSnapshotRequest
    {
        /// <summary>
        /// Получение контекста состояния экземпляра приложения. Позволяет не запрашивать снова данные состояния, полученные экземпляром приложения.
        /// </summary>
        public string InstanceId { get; set; }
        /// <summary>
        /// Выбранная пользователем камера
        /// </summary>
        /// <remarks>
        /// Итоговое извлекаемое значение могут отличаться в зависимости от правил выбора камер 
        /// (то есть, могут игнорировать индентификатор выбранной пользователем камеры)
        /// </remarks>
        public string SelectedCamera { get; set; }/// <summary>
        /// Идентификатор Api-токена
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        ///  Установка и первоначальное подключение экземпляра приложения.
        /// </summary>
        public string PlatformId { get; set; }

    }
}
