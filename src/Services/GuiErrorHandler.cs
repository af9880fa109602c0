/*
 * Routes user-facing messages from the shared error handling base class into Windows Forms
 * feedback: a status-line callback, toast pop-ups that appear only when the
 * EnableToastNotifications setting is on, and modal message boxes. The three Display methods
 * differ only in the icon prefix, the duration argument and the attract mode they pass to the
 * toast. HandleException gets a severity and a user message from the base class, shows a message
 * box for critical cases or a matching toast otherwise, and then hands the exception to the base
 * implementation. Both constructor arguments are optional, and every path copes with either being
 * absent.
 */
using System;
using System.Windows.Forms;

namespace ixteVia.Services
{
    /// <summary>
    /// GUI-specific error handler implementation
    /// </summary>
    public class GuiErrorHandler : ErrorHandlerService
    {
        /// <summary>
        /// Owner for message boxes and the control used to marshal calls onto the UI thread; it may
        /// be null, and then no marshalling is attempted.
        /// </summary>
        private readonly Form _parentForm;
        /// <summary>
        /// Receives the message text for the status line; when it is null, status updates are
        /// skipped everywhere.
        /// </summary>
        private readonly Action<string> _statusCallback;

        public GuiErrorHandler(Form parentForm = null, Action<string> statusCallback = null)
        {
            _parentForm = parentForm;
            _statusCallback = statusCallback;
        }

        public override void DisplayError(string message)
        {
            // Update status bar here only without a parent form; with one, the block at the end
            // updates it once, on the form's UI thread.
            if (_parentForm == null || _parentForm.IsDisposed) _statusCallback?.Invoke(message);

            // Show toast notification if enabled
            if (ConfigManager.Config.EnableToastNotifications)
            {
                // The toast is built and shown on the parent form's UI thread (see ShowToast); 5000
                // is the largest duration argument of the three Display methods, so errors get the
                // longest toast.
                ShowToast(() => new UI.ToastForm($"❌ {message}", 5000, 
                    UI.ToastForm.AttractMode.Police, UI.ToastPriority.Normal));
            }

            // Update status on the UI thread of the parent form
            if (_parentForm != null && !_parentForm.IsDisposed)
            {
                // InvokeRequired is true when the caller is off the form's UI thread; BeginInvoke
                // then queues the callback and returns without waiting, so the status update may
                // arrive after this method returns.
                if (_parentForm.InvokeRequired)
                {
                    _parentForm.BeginInvoke(new Action(() =>
                    {
                        _statusCallback?.Invoke(message);
                    }));
                }
                else
                {
                    _statusCallback?.Invoke(message);
                }
            }
        }

        public override void DisplayWarning(string message)
        {
            // Update status bar (here only without a parent form, as in DisplayError)
            if (_parentForm == null || _parentForm.IsDisposed) _statusCallback?.Invoke(message);

            // Show toast notification if enabled
            if (ConfigManager.Config.EnableToastNotifications)
            {
                // Same pattern as DisplayError, but with the warning prefix, the 4000 duration
                // argument and the Wave attract mode.
                ShowToast(() => new UI.ToastForm($"⚠️ {message}", 4000, 
                    UI.ToastForm.AttractMode.Wave, UI.ToastPriority.Normal));
            }

            // Update status on the UI thread of the parent form
            if (_parentForm != null && !_parentForm.IsDisposed)
            {
                if (_parentForm.InvokeRequired)
                {
                    _parentForm.BeginInvoke(new Action(() =>
                    {
                        _statusCallback?.Invoke(message);
                    }));
                }
                else
                {
                    _statusCallback?.Invoke(message);
                }
            }
        }

        public override void DisplayInfo(string message)
        {
            // Update status bar (here only without a parent form, as in DisplayError)
            if (_parentForm == null || _parentForm.IsDisposed) _statusCallback?.Invoke(message);

            // Show toast notification if enabled
            if (ConfigManager.Config.EnableToastNotifications)
            {
                // Informational messages get the shortest duration argument, 3000, and the Bounce
                // attract mode.
                ShowToast(() => new UI.ToastForm($"ℹ️ {message}", 3000, 
                    UI.ToastForm.AttractMode.Bounce, UI.ToastPriority.Normal));
            }

            // Update status on the UI thread of the parent form
            if (_parentForm != null && !_parentForm.IsDisposed)
            {
                if (_parentForm.InvokeRequired)
                {
                    _parentForm.BeginInvoke(new Action(() =>
                    {
                        _statusCallback?.Invoke(message);
                    }));
                }
                else
                {
                    _statusCallback?.Invoke(message);
                }
            }
        }

        /// <summary>
        /// Builds and shows a toast. From another thread it is queued to the parent form's UI
        /// thread, since a thread with no message loop cannot run the toast; without a live parent
        /// form it is shown on the calling thread.
        /// </summary>
        private void ShowToast(Func<UI.ToastForm> createToast)
        {
            if (_parentForm != null && !_parentForm.IsDisposed && _parentForm.InvokeRequired)
            {
                _parentForm.BeginInvoke(new Action(() => createToast().Show()));
            }
            else
            {
                createToast().Show();
            }
        }

        protected override string GetUIModeName()
        {
            // Mode name supplied to the base class, which decides how it is used.
            return "GUI";
        }

        /// <summary>
        /// Shows a message box for critical errors
        /// </summary>
        public void ShowMessageBox(string message, string title = "Error", 
            MessageBoxIcon icon = MessageBoxIcon.Error)
        {
            // With a live parent form, the box is owned by that form and shown on its UI thread;
            // when the form is null or disposed, the box is shown without an owner on the calling
            // thread.
            if (_parentForm != null && !_parentForm.IsDisposed)
            {
                if (_parentForm.InvokeRequired)
                {
                    // From a worker thread the box is queued with BeginInvoke, so this method
                    // returns at once instead of blocking until the user clicks OK.
                    _parentForm.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(_parentForm, message, title, 
                            MessageBoxButtons.OK, icon);
                    }));
                }
                else
                {
                    MessageBox.Show(_parentForm, message, title, 
                        MessageBoxButtons.OK, icon);
                }
            }
            else
            {
                MessageBox.Show(message, title, MessageBoxButtons.OK, icon);
            }
        }

        /// <summary>
        /// Handles exceptions with appropriate UI feedback
        /// </summary>
        public override void HandleException(Exception ex, string operation, 
            System.Collections.Generic.Dictionary<string, object> context = null)
        {
            // Severity and message both come from the base class; the severity alone decides
            // between a message box and a toast.
            var severity = DetermineErrorSeverity(ex);
            var userMessage = GetUserFriendlyMessage(ex, operation);

            // For GUI mode, show critical errors as message boxes
            if (severity == ErrorSeverity.Critical)
            {
                // On the UI thread this call blocks until the box is dismissed, so the base
                // handling below runs only afterwards.
                ShowMessageBox(userMessage, "Critical Error", MessageBoxIcon.Error);
            }
            else
            {
                // Show toast notification if enabled
                if (ConfigManager.Config.EnableToastNotifications)
                {
                    // Severities other than Error, Warning and Info fall through the switch, and
                    // no toast is shown.
                    switch (severity)
                    {
                        case ErrorSeverity.Error:
                            ShowToast(() => new UI.ToastForm($"❌ {userMessage}", 5000, 
                                UI.ToastForm.AttractMode.Police, UI.ToastPriority.Normal));
                            break;
                        case ErrorSeverity.Warning:
                            ShowToast(() => new UI.ToastForm($"⚠️ {userMessage}", 4000, 
                                UI.ToastForm.AttractMode.Wave, UI.ToastPriority.Normal));
                            break;
                        case ErrorSeverity.Info:
                            ShowToast(() => new UI.ToastForm($"ℹ️ {userMessage}", 3000, 
                                UI.ToastForm.AttractMode.Bounce, UI.ToastPriority.Normal));
                            break;
                    }
                }
            }

            // Still log the exception
            base.HandleException(ex, operation, context);
        }
    }
}
