/*
 * Request payloads in which the stream and snapshot requests both inherit a Token string, empty
 * rather than null by default, from a shared base class.
 */
using System;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeToApp.Requests
{   
    public class BaseTokenRequest
    {
        public string Token { get; set; } = string.Empty;
    }

    public class LiveStreamToClientRequest: BaseTokenRequest
    {
        public string CameraId { get; set; }
    }

    public class SnapshotToClientRequest : BaseTokenRequest
    {
        public Guid ClientId { get; set; }
        public string CameraId { get; set; }
    }
}
