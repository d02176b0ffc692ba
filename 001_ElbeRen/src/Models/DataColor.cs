using System.Windows.Media;

namespace ElbeRen.Models
{
    /// <summary>One colour swatch of the Data page.</summary>
    public struct DataColor
    {
        public Brush Color { get; set; }
    }
}
