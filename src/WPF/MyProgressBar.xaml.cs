/*
 * Topmost progress window for long loops on the UI thread. The caller calls Update for each step,
 * which pumps pending dispatcher work so the bar repaints and the user can close the window.
 * Update returns IsClosed so the loop can stop early. Dispose closes the window if it is still
 * open, which suits a using block.
 */
using CalvoMex.GlobalClass;
using System;
using System.Windows;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaction logic for MyProgressBar.xaml
    /// </summary>
    public partial class MyProgressBar : Window, IDisposable
    {
        /// <summary>
        /// Set only by the Closed handler wired in the constructor, so it turns true however the
        /// window gets closed.
        /// </summary>
        public bool IsClosed { get; private set; }

        public MyProgressBar(string title = "", double maximum = 100)
        {
            InitializeComponent();

            InitializeSize();

            Title = title;
            progressBar.Maximum = maximum;
            labelCodes.Content = "";
            Closed += (s, e) => IsClosed = true;
        }

        private void InitializeSize()
        {
            MyGlobals.SetWindowParent(this);
            Icon = MyGlobals.SetWindowIconLANDELIA();
            SizeToContent = SizeToContent.WidthAndHeight;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Pumping before and after the changes lets queued input such as a close click be handled
        /// and lets the new value render. A true result tells the caller the user closed the
        /// window.
        /// </summary>
        public bool Update(double value, string labelcodes)
        {
            DoEvents();
            labelCodes.Content = labelcodes;
            progressBar.Value = value;
            DoEvents();

            return IsClosed;
        }

        /// <summary>
        /// A no-op delegate invoked synchronously at Background priority returns only after queued
        /// work of higher priority, such as input and rendering, has run.
        /// </summary>
        private void DoEvents()
        {
            Dispatcher.Invoke(new Func<bool>(() => true),
                              System.Windows.Threading.DispatcherPriority.Background);
        }

        public void Dispose()
        {
            // Close is skipped when the window has already been closed, for example by the user
            // during the work.
            if (!IsClosed)
                Close();
        }
    }
}
