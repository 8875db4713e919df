using System.Windows;

namespace dmslib
{
    /// <summary>
    /// Edits the job's name.
    /// </summary>
    public partial class JobName : Window
    {
        public JobName(string name)
        {
            InitializeComponent();
            tbName.Text = name;
            tbName.SelectAll();
            tbName.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// The new name; empty when cancelled.
        /// </summary>
        public string ShowWindow()
        {
            return ShowDialog() == true ? tbName.Text : "";
        }
    }
}
