/*
 * Wraps the event-based Connection in an awaitable call. It subscribes to Connected and Failed,
 * starts the connection, and then waits on a reset event in a pool thread so the caller's thread
 * is not blocked.
 */
using Brireria.UI.Toolsmenu.View.SSHResource.Data;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.UI.Toolsmenu.View.SSHResource.Helper
{
    public class SSHHelper
    {
        internal async Task<Connection> MakeConnectionAsync(ConnectionSettings settings, int terminalCols, int terminalRows)
        {
            using ManualResetEvent doneEvent = new ManualResetEvent(false);

            Connection connection = new Connection();
            string error = null;
            connection.Connected += (_sender, _e) =>
            {
                doneEvent.Set();
            };
            connection.Failed += (_sender, _e) =>
            {
                error = _e.Message;
                doneEvent.Set();
            };

            // Handlers are attached before Connect so that an event raised during the call is not
            // missed; a Failed message is rethrown below as an Exception.
            connection.Connect(settings, terminalCols, terminalRows);

            await Task.Run(() =>
            {
                doneEvent.WaitOne();
            });

            if (error != null)
            {
                throw new Exception(error);
            }

            return connection;
        }
    }
}
