using System;

namespace SelleZa.Bridge.Domain.Attributes
{
    /// <summary>
    /// Атрибут описания элемента перечисления
    /// </summary>
    public class DescriptionAttribute : Attribute
    {
        /// <summary>
        /// Text passed to the constructor, read from enum members such as RequestResult values.
        /// </summary>
        public string Content { get; }
        
        /// <summary>
        /// Конструктор атрибута описания элемента перечисления
        /// </summary>
        /// <param name="description">Описание элемента</param>
        public DescriptionAttribute(string description)
        {
            Content = description;
        }
    }
}
