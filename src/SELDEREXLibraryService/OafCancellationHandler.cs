/*
 * Converts connector notifications into two plain .NET events. The constructor subscribes to
 * cancellation-request payloads and to the connection-lost notice, logs each as a warning, and
 * raises CancellationRequested or ConnectionLost. Handlers attached to this object therefore see
 * only notices that arrive after it is constructed.
 */
using System;
using Daybreak.SELDEREXLibraryService.IPC;
using Daybreak.IPC;
using Daybreak.Core;

namespace Daybreak.SELDEREXLibraryService
{
    public class OafCancellationHandler
    {
        public event EventHandler CancellationRequested;
        public event EventHandler ConnectionLost;

        private readonly LibrarianOafConnector _oafConnector;
        public OafCancellationHandler(LibrarianOafConnector oafConnector)
        {
            if (oafConnector == null)
            {
                throw new ArgumentNullException(nameof(oafConnector));
            }

            this._oafConnector = oafConnector;

            // Register our async callback
            this._oafConnector.RecvPayloadEvents[LibrarianRecvPayloadTypes.LIBRARIAN_CANCELLATION_REQUESTED] += (sent, received, error) =>
            {
                // The cast throws InvalidCastException if the payload is any other type.
                var cancellationReason = (RecvLibrarianCancellationRequestData)received.payload;
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Oaf requested cancellation: '{cancellationReason.reason}'.");

                // Raise our event
                this.OnCancellationRequested();
            };

            // Register our connection lost event
            this._oafConnector.GetConnection().OnConnectionLost += () =>
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, "Oaf IPC connection lost!");

                // Raise our event
                this.OnConnectionLost();
            };
        }

        /// <summary>
        /// Virtual, so a subclass can intercept or extend the event before or instead of raising
        /// it.
        /// </summary>
        protected virtual void OnCancellationRequested()
        {
            CancellationRequested?.Invoke(this, EventArgs.Empty);
        }
        protected virtual void OnConnectionLost()
        {
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }
    }
}
