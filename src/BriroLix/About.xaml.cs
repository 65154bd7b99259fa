/*
 * Shows the executing assembly's name and version, lets the header drag the window, and closes
 * with a false result.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace BriroLix
{
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            var name = Assembly.GetExecutingAssembly().GetName();
            TxtProduct.Text = name.Name;
            TxtVersion.Text = $"Version {name.Version}";
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the check comes first.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
