/*
 * An indeterminate progress bar. A background thread started on Load ticks every 100/speed
 * milliseconds. While StartAnimation is true, each tick moves rcBar by one pixel: it grows to
 * GreenBarSize, slides right across the control width, shrinks at the right edge, then jumps back
 * to the left. Unloading clears the thread field, which ends the loop.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace cm
{
    public partial class WaitingBar : UserControl
    {
        private int step = 0;

        private bool runAnimation = false;

        /// <summary>
        /// The loop clamps this to 1..100 and sleeps 100/speed ms, so the default 1000 becomes 100
        /// and gives 1 ms. A speed of 3 gives 33 ms.
        /// </summary>
        private int speed = 1000;

        public int Speed
        {
            get { return speed; }
            set { speed = value; }
        }

        private double barSize;
        private Thread thread1 = null;
        private double greenBarSize = 0;
        public double GreenBarSize { get => greenBarSize; set => greenBarSize = value; }

        public bool StartAnimation { get => runAnimation; set => runAnimation = value; }


        public WaitingBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Phases are checked in order: grow while the left margin is 0, move right until the
        /// margin reaches barSize minus greenBarSize, then move and shrink until the width is 0,
        /// then reset.
        /// </summary>
        private void animation()
        {
            if (rcBar == null) runAnimation = false;
            rcBar.Dispatcher.Invoke(new System.Action(() =>
            {
                if (rcBar.ActualWidth < greenBarSize && rcBar.Margin.Left == 0)
                {
                    rcBar.Width += step;

                }
                else if (rcBar.Margin.Left < barSize - greenBarSize)
                {
                    rcBar.Margin = new Thickness(rcBar.Margin.Left + step, 0, 0, 0);
                }
                else if (rcBar.ActualWidth > 0)
                {
                    rcBar.Margin = new Thickness(rcBar.Margin.Left + step, 0, 0, 0);

                    if (rcBar.Width >= step)
                        rcBar.Width -= step;
                }
                else
                {
                    rcBar.Margin = new Thickness(0);
                    rcBar.Width = 0;
                }

            }), null);

        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Stops a second Loaded from starting another thread while one is current.
            if (thread1 != null) return;
            step = 1;

            // The control width is read once at load and used as the track length.
            barSize = this.Width;
            thread1 = new Thread(new ThreadStart(() =>
            {
                // The loop ends when thread1 no longer refers to this thread, for example after
                // Unloaded sets it to null; the next Loaded then starts a new thread.
                while (thread1 == Thread.CurrentThread)
                {
                    if (runAnimation) animation();
                    // Keeps the bar no longer than the track.
                    if (greenBarSize > barSize) greenBarSize = barSize;
                    if (speed > 100) speed = 100;
                    if (speed == 0) speed = 1;
                    Thread.Sleep(100 / speed);
                }

            }));
            thread1.IsBackground = true;
            thread1.Start();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            thread1 = null;
        }

    }
}
