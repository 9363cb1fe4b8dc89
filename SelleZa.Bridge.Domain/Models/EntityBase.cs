using System;

namespace SelleZa.Bridge.Domain.Models
{
    /// <summary>
    /// Base for persisted models, giving Instance and Session a 64-bit Id.
    /// </summary>
    public abstract class EntityBase
    {
        /// <summary>
        /// Gets and sets the Id.
        /// </summary>
        public long Id { get; set; }  // Int64, long
    }
}
