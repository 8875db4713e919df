using System.Windows;

namespace cm
{
    /// <summary>
    /// The control module's start: the DMS starts it with /dmsconfig= and MainWindow opens.
    /// </summary>
    public partial class App : Application
    {
    }
}
