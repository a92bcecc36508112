// ---------------------------------------------------------------
// Class : - SetupNotifyPropertyChanged
// ---------------------------------------------------------------
// Summary :
//    Base of the view models: raises PropertyChanged
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System.ComponentModel;

    public class SetupNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
