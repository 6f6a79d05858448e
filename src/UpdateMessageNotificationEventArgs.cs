using System;

namespace RenbeTor.Updater
{
    /// <summary>
    /// Represents the method that will handle messages during the update process.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void UpdateNotificationEventHandler(object sender, UpdateMessageNotificationEventArgs e);

    /// <summary>
    /// Provides data for the <see cref="UpdateNotificationEventHandler"/> delegate.
    /// </summary>
    public class UpdateMessageNotificationEventArgs : EventArgs
    {
        public string Notification { get; private set; }

        /// <summary>
        /// The parameterless form stores an empty string, so Notification is null only if null is
        /// passed to the other constructor.
        /// </summary>
        public UpdateMessageNotificationEventArgs() : this(string.Empty) { }

        public UpdateMessageNotificationEventArgs(string notification)
        {
            this.Notification = notification;
        }
    }
}
