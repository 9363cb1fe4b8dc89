using SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses;
using System;

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge
{
    /// <summary>
    /// Класс - основа для сообщений, получаемых и отправляемых приложением.
    /// </summary>
    public abstract class AppMessageBase
    {
        /// <summary>
        /// Идентификатор экземпляра приложения для отслеживания обрабатываемого состояния.
        /// Данный идентификатор закрепляется за сокетом при создании платформы.
        /// </summary>
        public string InstanceId { get; set; }
        /// <summary>
        /// Чтобы показать, нет ли значения, существующего на сервере, но которого нет у клиента, сервер возвращает следующие поля.
        /// </summary> 
        public DateTime UpdateTime { get; set; }
        /// <summary>
        /// Starts as NotSet (0), so a result never assigned by a handler stays distinct from
        /// Success (1000).
        /// </summary>
        public RequestResult Result { get; set; } = RequestResult.NotSet;
    }


}
