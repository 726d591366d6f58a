using System;
using System.Windows;
using System.Windows.Threading;
using DorlaNix.data.pages;

namespace DorlaNix
{
    public partial class App : Application
    {
        /// <summary>
        /// A stopped download already reads "Stopped", so a cancellation needs no dialog.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (!(e.Exception is OperationCanceledException))
                new SystemMessage("Error", e.Exception.Message).ShowDialog();

            e.Handled = true;
        }
    }
}
