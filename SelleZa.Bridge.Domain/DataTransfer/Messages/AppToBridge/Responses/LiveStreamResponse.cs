using SelleZa.Bridge.Domain.Models;
using System;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses
{
    /// <summary>
    /// Ответ с данными о live-потоке.
    /// </summary>
    public class LiveStreamResponse : AppMessageBase
    {
        public LiveStream Uri { get; set; }
 
        /// <summary>
        /// Empty rather than null when no camera is set.
        /// </summary>
        public string CameraId { get; set; } = string.Empty;
    }
}
