using System.ComponentModel;

namespace IxvaNo.Classes.Tabs
{
    public abstract class TabItemViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void InitDeviceConnection()
        {
        }

        public virtual void CloseDeviceConnection()
        {
        }
    }
}
