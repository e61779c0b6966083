using System.Windows;

namespace SolnoVan {
    /// <summary>
    /// The <see cref="System.Windows.Application"/> object of the program.
    /// </summary>
    public partial class App : Application {
        /// <summary>
        /// The window comes from StartupUri in App.xaml; this constructor adds nothing.
        /// </summary>
        public App() {
        }
    }
}
