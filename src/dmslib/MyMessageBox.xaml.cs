using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace dmslib
{
    /// <summary>
    /// A question with a button for each answer.
    /// </summary>
    public partial class MyMessageBox : Window
    {
        private int result = -1;

        private MyMessageBox(Window owner, string text, string caption, List<string> buttons)
        {
            InitializeComponent();
            Owner = owner;
            Title = caption;
            tbText.Text = text;
            for (int i = 0; i < buttons.Count; i++)
            {
                int index = i;
                var button = new Button { Content = buttons[i], MinWidth = 80, Margin = new Thickness(5, 0, 0, 0) };
                button.Click += (sender, e) => { result = index; Close(); };
                spButtons.Children.Add(button);
            }
        }

        /// <summary>
        /// Yes or no: true for yes.
        /// </summary>
        public static bool ShowWindow(Window owner, string text, string caption)
        {
            return ShowWindow(owner, text, caption, new List<string> { "Yes", "No" }) == 0;
        }

        /// <summary>
        /// The index of the button pressed; -1 where the window is closed without one.
        /// </summary>
        public static int ShowWindow(Window owner, string text, string caption, List<string> buttons)
        {
            var box = new MyMessageBox(owner, text, caption, buttons);
            box.ShowDialog();
            return box.result;
        }
    }
}
