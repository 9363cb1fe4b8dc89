namespace SelleZa.Bridge.Domain
{
    /// <summary>
    /// Камера экземпляра приложения в списке хаба.
    /// </summary>
    public class Camera
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int OrderNumber { get; set; }
        public bool IsEnabled { get; set; }
    }
}
