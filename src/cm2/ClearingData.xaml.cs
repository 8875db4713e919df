/*
 * Runs the deletion of one job's recorded rows off the UI thread while a modal window shows an
 * animated waiting bar, then closes itself and reports whether the deletion succeeded. ShowWindow
 * builds the window and blocks in ShowDialog. Window_Loaded starts the work, and its continuation
 * stores the outcome in result before closing, so ShowDialog returns only after result is set.
 */
using System.Threading.Tasks;
using System.Windows;
using dmslib;

namespace cm
{
    /// <summary>
    /// Deletes the recorded data of the job, showing the waiting bar meanwhile.
    /// </summary>
    public partial class ClearingData : Window
    {
        private string jobId;
        private bool result = false;

        private ClearingData(Window owner, string jobId)
        {
            InitializeComponent();
            Owner = owner;
            this.jobId = jobId;
            Title = Server.MainWindow.Instance.dictionary.Translate("ClearData");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            waitingBar.GreenBarSize = 60;
            waitingBar.StartAnimation = true;
            MainData mainData = Server.MainWindow.Instance.mainData;
            // DB is built from SQLData.connectionParameters, so that string must hold a full
            // connection string before this window opens.
            Task.Run(() => new DB(SQLData.connectionParameters, mainData).DeleteJobData(jobId))
                .ContinueWith(task =>
                {
                    result = task.Result;
                    waitingBar.StartAnimation = false;
                    Close();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// True when the job's data are deleted.
        /// </summary>
        public static bool ShowWindow(Window owner, string jobId)
        {
            var window = new ClearingData(owner, jobId);
            window.ShowDialog();
            return window.result;
        }
    }
}
