/*
 * A progress window that other threads can update. AddLine, SetMax and Progress queue their
 * changes with BeginInvoke and return without waiting, and isClosed turns true once the window has
 * closed, so a caller knows to stop reporting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace bom_manager
{
    /// <summary>
    /// Interaction logic for frm_progress.xaml
    /// </summary>
    public partial class frm_progress : Window
    {
        public bool isClosed { set; get; }
        public frm_progress()
        {
            InitializeComponent();

            text.Text = "";
            isClosed = false;
        }
        public void AddLine(string msg_text)
        {
            this.text.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.text.AppendText("\r\n" + msg_text);
                this.text.ScrollToEnd();
            }));

        }

        public void SetMax(int max)
        {
            this.pb.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.pb.Maximum = max;
            }));

        }
        /// <summary>
        /// Any exception raised while setting the value is swallowed inside the queued action, not
        /// passed back to the caller.
        /// </summary>
        public void Progress(int value)
        {
            this.pb.Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    this.pb.Value = value;
                }
                catch
                {

                }
            }));

        }


        private void Window_Closed(object sender, EventArgs e)
        {
            isClosed = true;
        }
    }
}
