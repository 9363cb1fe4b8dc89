using System;

namespace SelleZa.Bridge.Domain.Models
{
    /// <summary>
    /// Информация о сессии доступа к экземпляру приложения.
    /// </summary>
    public class Session : EntityBase
    {
        /// <summary>
        /// Идентификатор подключения 
        /// </summary>
        public string ConnectionId { get; set; }

        /// <summary>
        /// Необходимость аутентификации для данной сессии
        /// </summary>
        /// <remarks>
        /// Если доступ неограничен паролем со стороны администратора, тогда авторизация не является обязательной.
        /// Но снимков с камеры можно будет получить только в случае, если сессии был присвоен снимок.
        /// </remarks>
        public bool AuthRequired { get; set; }
      
        /// <summary>
        /// Первоначальное создание записи об экземпляре приложения, вероятно, во время установки.
        /// </summary>
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// Сдвиг первоначального создания записи об экземпляре приложения, вероятно, во время установки.
        /// </summary>
        public int? CreatedTimeUtcOffset { get; set; }

        /// <summary>
        /// Разрыв соединения 
        /// </summary>
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// Сдвиг разрыва соединения 
        /// </summary>
        public int? EndTimeUtcOffset { get; set; }

        /// <summary>
        /// Идентификатор экземпляра приложения данного сеанса.
        /// </summary>
        public long InstanceId { get; set; }
         
        /// <summary>
        /// Прокси-объект, предоставляющий информацию о типе связанного экземпляра приложения.
        /// </summary>
        public Instance Instance { get; set; }
    }
}
