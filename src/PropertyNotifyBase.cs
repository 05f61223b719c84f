/*
 * Raises PropertyChanged on the WPF application's dispatcher thread. A call from another thread is
 * queued there, while a call already on that thread, or with no application or dispatcher, runs
 * the handlers directly.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ConnectBA
{
    public abstract class PropertyNotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [Conditional("DEBUG"), DebuggerStepThrough]
        private void VerifyPropertyName(string propertyName)
        {
            var properties = TypeDescriptor.GetProperties(this);
            var property = properties[propertyName];
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate means an unsubscribe on another thread after the null check
            // cannot leave a null to invoke.
            var handler = PropertyChanged;
            if (handler == null)
                return;
            var args = new PropertyChangedEventArgs(propertyName);

            try
            {
                var app = Application.Current;
                if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                {
                    app.Dispatcher.BeginInvoke(new Action(() => handler(this, args)));
                    return;
                }
            }
            catch
            {
            }

            // Any exception while checking the dispatcher also falls through to this direct call.
            handler(this, args);
        }
    }
}
