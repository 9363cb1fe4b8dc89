namespace SelleZa.Bridge.Domain.DataTransfer.Messages
{
    /// <summary>
    /// Сообщения, получаемые от клиента (клиент как отправитель). То есть, сообщения, которые принимает наш проект SelleZa.Bridge.Hubs.
    /// </summary>
    public class ClientMessage
    {
        /// <summary>
        /// Each value is the message name itself; sender and hub must use the identical string,
        /// case included.
        /// </summary>
        public const string Handshake = "Handshake";
        public const string SendSnapshot = "SendSnapshot";
        public const string SendSnapshotNotification = "SendSnapshotNotification";
        public const string SendDateTime = "SendDateTime";
        public const string SendConfiguration = "SendConfiguration";
        public const string SendToken = "SendToken";
        public const string SendLiveStream = "SendLiveStream";
    }
}
