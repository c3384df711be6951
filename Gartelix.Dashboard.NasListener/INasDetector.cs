/*
 * Contract for NAS detectors: starting and stopping listening, a continuous-mode switch, and
 * events for start, stop, timeout and detected NASes.
 */
using System;

namespace Gartelix.Dashboard.NasListener
{
    public interface INasDetector
    {
        void StartListening(bool showFirstWizard);
        void StopListening(); 
        bool ContinuousDetection { get; set; }

        // events to inform caller that something happened
        event EventHandler<NasInfoEventArgs> NasDetected;
        event EventHandler Stopped;
        event EventHandler Started;
        event EventHandler TimedOut;
    }
}
