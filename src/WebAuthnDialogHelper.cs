using System;
using System.Threading.Tasks;

namespace DSInternals.Win32.WebAuthn.Fido2UI.Utilities
{
    /// <summary>
    /// Runs a blocking WebAuthn call while the security prompt is shown.
    /// </summary>
    public static class WebAuthnDialogHelper
    {
        /// <summary>
        /// Tells the user through log to answer the prompt, then runs the call off the UI thread so
        /// the message shows first. The call's result, or its exception, reaches the caller.
        /// </summary>
        public static async Task<T> ExecuteWithDialogHandlingAsync<T>(Func<Task<T>> operation, Action<string> log)
        {
            log?.Invoke("Please answer the Windows security prompt to continue...");
            return await Task.Run(operation);
        }
    }
}
