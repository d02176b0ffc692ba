namespace ElbeRen.Models
{
    /// <summary>One text entry of a product list.</summary>
    public struct DataContent
    {
        public string Content { get; set; }
    }
}
