/*
 * Describes a camera's live stream: the input it is pushed to, plus named output links kept as
 * key–value pairs in a list that starts empty.
 */
using System.Collections.Generic;

namespace SelleZa.Bridge.Domain.Models
{
    /// <summary>
    /// Live-поток камеры: вход и ссылки для просмотра.
    /// </summary>
    public class LiveStream
    {
        public string Name { get; set; }
        public string CameraId { get; set; }
        public string Input { get; set; }
        public List<LiveStreamLink> Outputs { get; } = new List<LiveStreamLink>();
    }

    public class LiveStreamLink
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
