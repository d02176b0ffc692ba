using System.ComponentModel;

namespace ElbeRen.INPC
{
    /// <summary>Base of the view models that raise PropertyChanged by hand through NotifyChanged.</summary>
    public class INPCBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
