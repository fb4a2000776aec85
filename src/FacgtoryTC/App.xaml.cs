using System.Windows;

namespace FacgtoryTC {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
