/*
 * Event data for a failed connection, carrying the error kind and the message that SSHHelper turns
 * into an exception.
 */
using System;

namespace Brireria.UI.Toolsmenu.View.SSHResource.Data
{
    public class ConnectionFailedEventArgs : EventArgs
    {
        public ConnectionError Error { get; }
        public string Message { get; }

        public ConnectionFailedEventArgs(ConnectionError error, string message)
        {
            Error = error;
            Message = message;
        }
    }
}
