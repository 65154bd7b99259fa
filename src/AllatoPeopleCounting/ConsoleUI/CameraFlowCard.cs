/*
 * Holds one camera's address, error text, enter, exit and pass counts and selection flag as a
 * bindable object. Each property setter stores its value and then raises PropertyChanged with that
 * property's name, so bound views can refresh.
 */
using System.ComponentModel;

namespace AllatoPeopleCounting.ConsoleUI
{
    public class CameraFlowCard : INotifyPropertyChanged
    {
        private string _ip;
        private int _enter;
        private int _exit;
        private int _pass;
        private bool _isSelected;

        public string Ip { get => _ip; set { _ip = value; OnPropertyChanged(nameof(Ip)); } }
        private string _errmsg;
        public string Errmsg { get => _errmsg; set { _errmsg = value; OnPropertyChanged(nameof(Errmsg)); } }

        /// <summary>
        /// These setters raise the event on every assignment, even when the new value equals the
        /// old one.
        /// </summary>
        public int Enter { get => _enter; set { _enter = value; OnPropertyChanged(nameof(Enter)); } }
        public int Exit { get => _exit; set { _exit = value; OnPropertyChanged(nameof(Exit)); } }
        public int Pass { get => _pass; set { _pass = value; OnPropertyChanged(nameof(Pass)); } }
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The null-conditional call means raising does nothing when no handler has subscribed.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
