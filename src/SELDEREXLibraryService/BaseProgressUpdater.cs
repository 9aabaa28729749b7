/*
 * Sends install progress for the item named by CanonicalName to the connector, but only when the
 * new value exceeds the last one sent, so reported progress never moves backward until
 * ResetProgress lowers the floor to zero again.
 */
using Daybreak.Core;
using Daybreak.SELDEREXLibraryService.IPC;
using System;

namespace Daybreak.SELDEREXLibraryService
{
    public abstract class BaseProgressUpdater
    {
        private int _lastProgress;
        private readonly LibrarianOafConnector _oafConnector;

        public string CanonicalName { get; set; }

        protected BaseProgressUpdater(LibrarianOafConnector oafConnector)
        {
            if (oafConnector == null)
            {
                throw new ArgumentNullException(nameof(oafConnector));
            }

            this._oafConnector = oafConnector;
        }

        public void ResetProgress()
        {
            _lastProgress = 0;
        }

        public void UpdateProgress(int progress, int stepProgress = 0, string step = "")
        {
            // Equal or lower values are dropped silently: after 40 is sent, a later 40 or 35 sends
            // nothing, and a first call with 0 is never sent at all.
            if (progress > _lastProgress)
            {
                Lumberjack.Log(Lumberjack.Severity.Spam, $"Updating progress to {progress}");
                _oafConnector.InstallProgressUpdate(this.CanonicalName, progress, stepProgress, step);

                _lastProgress = progress;
            }
        }
    }
}
