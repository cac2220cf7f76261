using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Media.Effects;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for DMProgressBar.xaml
    /// </summary>
    public partial class DMProgressBar : Window
    {
        //  This progress bar has the ability to send a long task to the background so the foreground UI thread can be updated (like a progress bar)

        private int currentPercent { get; set; }
        private string currentMessage { get; set; }
        public bool Cancel { get; set; }

        public DMProgressBar(string message)
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            //  Update the range to match the progress status
            progress.IsIndeterminate = false;
            currentMessage = message;
            this.txtStatus.Text = message;
            Cancel = false;
        }

        public DMProgressBar(string message, DoWorkDelegate doWork)
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            //  Update the range to match the progress status
            currentMessage = message;
            this.txtStatus.Text = message;
            Cancel = false;

            PerformWorkInBackground(doWork);
        }
        public DMProgressBar(string message, DoWorkDelegateWithObject doWork, object obj)
        {
            InitializeComponent();
            ObjForDelegate = obj;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            //  Update the range to match the progress status
            currentMessage = message;
            this.txtStatus.Text = message;
            Cancel = false;

            PerformWorkInBackground(doWork);
        }

        private object ObjForDelegate { get; set; }
        //  Run any task on a background thread
        public delegate void DoWorkDelegate(DMProgressBar bar);
        public delegate void DoWorkDelegateWithObject(DMProgressBar bar, object obj = null);

        /// <summary>
        /// Asynchronously invoke the delegate on a background thread and close the window once it has finished
        /// </summary>
        /// <param name="doWork"></param>
        private async void PerformWorkInBackground(DoWorkDelegate doWork)
        {
            progress.IsIndeterminate = true;
            try
            {
                await Task.Run(() => {
                    doWork(this);
                });
            }
            catch (Exception ex)
            {
                // Work that failed counts as cancelled, so callers don't use its partial results.
                Cancel = true;
                MessageBox.Show(ex.Message);
            }
            finally
            {
                progress.IsIndeterminate = false;
                Close();
            }
        }
        private async void PerformWorkInBackground(DoWorkDelegateWithObject doWork)
        {
            progress.IsIndeterminate = true;
            
            try
            {
                await Task.Run(() => {
                    doWork(this, ObjForDelegate);
                });
            }
            catch (Exception ex)
            {
                // Work that failed counts as cancelled, so callers don't use its partial results.
                Cancel = true;
                MessageBox.Show(ex.Message);
            }
            finally
            {
                progress.IsIndeterminate = false;
                Close();
            }
        }

        public bool IsIndeterminate 
        { 
            get
            { return progress.IsIndeterminate; }
            set
            { progress.IsIndeterminate = value;}
        }

        /// <summary>
        /// Update both the thread status and the progress bar
        /// </summary>
        /// <param name="message"></param>
        /// <param name="percentage"></param>
        public void UpdateStatus(string message, int percentage)
        {
            currentPercent = percentage;
            currentMessage = message;
            //  dispatch the status update to the UI thread
            Dispatcher.Invoke(new ProgressBarDelegate(DoEvents), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Update just the percent complete - no status message
        /// </summary>
        /// <param name="percentage"></param>
        public void UpdatePercent(int percentage)
        {
            if (percentage != currentPercent)
            {
                currentPercent = percentage;
                //  dispatch the status update to the UI thread
                Dispatcher.Invoke(new ProgressBarDelegate(DoPercent), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        private delegate void ProgressBarDelegate();
        public int CurrentPercent
        {
            get { return currentPercent; }
        }
        public void DoEvents()
        {
            progress.Value = currentPercent;
            txtStatus.Text = currentMessage;
        }
        public void DoPercent()
        {
            progress.Value = currentPercent;
        }
        public void JobCompleted()
        {
            IsIndeterminate = false;
            Close();                
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Cancel = true;
            this.txtStatus.Text = "Canceling. . .";
        }
    }
}
