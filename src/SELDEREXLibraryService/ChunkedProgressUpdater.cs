/*
 * Converts processed/total counts into whole percentages and reports them through the base
 * updater, with the step name upper-cased. The legacy overload divides the overall range into
 * three equal thirds, one each for Compose, Install and Validate, and places the stage's own
 * percentage inside its third. The ulong overload reports a single stage directly.
 */
using System;
using Daybreak.SELDEREXLibraryService.IPC;
using Daybreak.IPC;
using Daybreak.Core;

namespace Daybreak.SELDEREXLibraryService
{
    public class ChunkedProgressUpdater : BaseProgressUpdater
    {
        public enum LegacyChunkedInstallStage
        {
            None,
            Compose,
            Install,
            Validate,
            Count,
        }

        public enum InstallStep
        {
            Scanning,
            Allocating,
            Composing,
            Installing,
            Validating,
        }

        public ChunkedProgressUpdater(LibrarianOafConnector oafConnector)
            : base(oafConnector)
        {
        }

        public void UpdateInstallProgress(long processed, long total, LegacyChunkedInstallStage stage, InstallStep step)
        {
            // Division is done in double, so a total of 0 gives infinity or NaN instead of
            // throwing.
            var percent = (double) processed / total * 100.0;
            UpdateInstallProgress(percent, stage, step);
        }
        private void UpdateInstallProgress(double percent, LegacyChunkedInstallStage stage, InstallStep step)
        {
            var normalizedPercent = percent / 3.0;
            // Example: Install is 2, so its third starts at (2-1)/3*100 = 33.3; a stage percent of
            // 60 adds 20, giving 53 overall.
            var normalizedTotal = ((int) stage-1.0) / 3.0 * 100.0;

            var finalProgress = (int) (normalizedTotal + normalizedPercent);
            // The step progress is the raw stage percentage, not the combined value.
            UpdateProgress(finalProgress,(int)percent, SerializeStepName(step));
        }

        public void UpdateInstallProgress(ulong processed, ulong total, InstallStep step)
        {
            // With a single stage, the same value is sent as both overall and step progress.
            var percent = (int) ((double) processed / total * 100.0);
            UpdateProgress(percent, percent, SerializeStepName(step));
        }

        private static string SerializeStepName(InstallStep step)
        {
            return step.ToString().ToUpper();
        }
    }
}
