using System;
using System.Collections.Generic;

namespace SelleZa.Bridge.Domain.Models
{
    /// <summary>
    /// Информация об экземпляре приложения
    /// </summary>
    public class Instance : EntityBase
    {
        /// <summary>
        /// Первоначальное создание записи об экземпляре приложения, вероятно, во время установки.
        /// </summary>
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// Сдвиг первоначального создания записи об экземпляре приложения, вероятно, во время установки.
        /// </summary>
        public int? CreatedTimeUtcOffset { get; set; }

        /// <summary>
        /// Идентификатор установки клиента, полученный при первоначальном подключении.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Идентификатор установки программы, сгенерированный для неё сервером.
        /// </summary>
        public string PlatformId { get; set; }

        /// <summary>
        /// Дата последнего подключения экземпляра приложения.
        /// </summary>
        public DateTime? LatestTime { get; set; }

        /// <summary>
        /// Сдвиг даты последнего подключения экземпляра приложения.
        /// </summary>
        public int? LatestTimeUtcOffset { get; set; }

        /// <summary>
        /// Starts as an empty list, so Sessions is never null on a new Instance. It is virtual so a
        /// derived proxy type can override it. Each Session points back through InstanceId.
        /// </summary>
        public virtual ICollection<Session> Sessions { get; set; } = new List<Session>();
         
    }
}
