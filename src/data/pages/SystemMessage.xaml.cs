/*
 * Shows a borderless WPF message window with a title and text that closes after 15 seconds unless
 * the user closes it first. Only OK or Enter sets saidOk, which checkIfOk reads afterwards.
 * Hovering a button plays a short rollover sound through an NAudio chain held in three fields.
 * That chain is disposed before each new playback and when the window closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NAudio.Wave;

namespace DorlaNix.data.pages
{
    public partial class SystemMessage : Window
    {
        /// <summary>
        /// The output device, volume wrapper and WAV reader form one playback chain and are
        /// released together by DisposeHoverAudio.
        /// </summary>
        private WaveOutEvent? waveOut;
        private WaveChannel32? volumeStream;
        private WaveFileReader? waveReader;

        /// <summary>
        /// Stays false when the window closes by timeout, Cancel or Escape.
        /// </summary>
        public bool saidOk = false;
        private readonly DispatcherTimer autoCloseTimer;
        private bool canPlayHoverSound = true;

        public SystemMessage(string title, string message)
        {
            InitializeComponent();
            Title_Message.Text = title;
            System_Message.Text = message;            

            autoCloseTimer = new DispatcherTimer();
            // 0.25 minutes is 15 seconds. When the timer fires, the window closes with saidOk
            // still false.
            autoCloseTimer.Interval = TimeSpan.FromMinutes(0.25);
            autoCloseTimer.Tick += AutoCloseTimer_Tick;
            autoCloseTimer.Start();
        }

        private void AutoCloseTimer_Tick(object sender, EventArgs e)
        {
            autoCloseTimer.Stop();
            Close();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            saidOk = true;
            autoCloseTimer.Stop();
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            autoCloseTimer.Stop();
            Close();
        }

        /// <summary>
        /// Waits one second before returning true. A false result returns at once.
        /// </summary>
        public async Task<bool> checkIfOk()
        {
            if (saidOk == true)
            {
                await Task.Delay(1000);
                return true;
            }            
            return false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Ok_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Cancel_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void DragWindowArea(object sender, MouseButtonEventArgs e)
        {
            // Double clicks are marked handled and do not start a drag.
            if (e.ClickCount == 2)
            {
                e.Handled = true;
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private async void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            if (ConfigFileVariables.soundsEnabled == false)
                return;

            // Sounds play only when both the config setting and the main window's setting allow
            // them. A missing main window does not block them.
            if (ContentHandler.mainWindow != null && ContentHandler.mainWindow.soundsEnabled == false)
                return;

            if (!canPlayHoverSound)
                return;

            // The flag is cleared only after the 150 ms delay, so repeated hovers during that time
            // play nothing.
            canPlayHoverSound = false;

            try
            {
                // Releases the previous playback chain before building a new one, so only one
                // chain exists at a time.
                DisposeHoverAudio();

                var memoryStream = new System.IO.MemoryStream(DorlaNix.Properties.Resources.ui_rollover);

                waveReader = new WaveFileReader(memoryStream);
                volumeStream = new WaveChannel32(waveReader);
                volumeStream.Volume = 0.15f;

                waveOut = new WaveOutEvent();
                waveOut.Init(volumeStream);
                waveOut.Play();

                await Task.Delay(150);
            }
            finally
            {
                canPlayHoverSound = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            autoCloseTimer.Stop();
            // Stops any playing sound and releases its resources when the window closes by any
            // path.
            DisposeHoverAudio();
            base.OnClosed(e);
        }

        private void DisposeHoverAudio()
        {
            if (waveOut != null)
            {
                // The output is stopped and disposed before the streams it reads from are
                // disposed.
                waveOut.Stop();
                waveOut.Dispose();
                waveOut = null;
            }

            if (volumeStream != null)
            {
                volumeStream.Dispose();
                volumeStream = null;
            }

            if (waveReader != null)
            {
                waveReader.Dispose();
                waveReader = null;
            }
        }
    }
}
