/*
 * Callbacks a listener implements to receive progress and completion reports, matching
 * BackgroundWorker's event-handler signatures.
 */
using System.ComponentModel;

namespace MELTETIX.FirmwareUpdater
{
    public interface IControllerListener
    {
        void ControllerProgressChanged(object sender, ProgressChangedEventArgs e);
        void ControllerCompleted(object sender, RunWorkerCompletedEventArgs e);
    }
}
