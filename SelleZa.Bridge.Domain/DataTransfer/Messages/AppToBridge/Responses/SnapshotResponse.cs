 

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses
{
    /// <summary>
    /// Ответ с данными о снимке экземпляра приложения.
    /// </summary>
    public class SnapshotResponse : AppMessageBase
    {
        /// <summary>
        /// Снимок.
        /// </summary>
        public byte[] File { get; set; }

        /// <summary>
        /// Тип распознаных объектов на снимке.
        /// </summary>
        public string Detected { get; set; }

        /// <summary>
        /// Идентификатор обработанной камеры.
        /// </summary>
        public string CameraId { get; set; } = string.Empty;
        
    }

}
