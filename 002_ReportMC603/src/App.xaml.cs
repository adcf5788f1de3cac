using System.Windows;

namespace ReportMC603
{
    /// <summary>
    /// The application; it opens MainWindow through StartupUri.
    /// </summary>
    public partial class App : Application
    {
    }
}
