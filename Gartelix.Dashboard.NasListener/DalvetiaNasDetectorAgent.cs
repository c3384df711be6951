/*
 * Polls a helper agent adapter for NAS beacon broadcasts on a background worker and turns the
 * outcome into events. StartListening queues the worker, and DoWork starts and connects the
 * adapter, then reads the beacon list repeatedly, sleeping between reads, until a result, a
 * cancellation or the polling limit ends the loop. The detected list is a field shared between the
 * worker thread and the progress and completion handlers, which choose whether to raise
 * NasDetected, TimedOut or Stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;

using Gartelix.Common;
using Gartelix.Dashboard.HelperAgentAdapter; 

namespace Gartelix.Dashboard.NasListener
{
    public class DalvetiaNasDetectorAgent : INasDetector
    {
        #region members

        private IHipServAgentAdapter mHipServAgentAdapter = null;
        private BackgroundWorker mDetectWorker;
        /// <summary>
        /// Written by the worker thread on each poll and read by the progress and completion
        /// handlers.
        /// </summary>
        private List<NASDetectionInformation> mDetectedNases;
        private bool mContinuousDetection = false;
        /// <summary>
        /// Exit flag for the polling loop. It is reset at the start of each run and set on a
        /// single-shot result or when the polling limit is reached.
        /// </summary>
        private bool mCancelDetection = false;
        private int detectionGranularity = 5000; //check every X milliseconds if helper is running
        private int maxTimeout = 70000; //check for X milliseconds if helper is running

        #endregion

        #region ctor

        public DalvetiaNasDetectorAgent(IHipServAgentAdapter agent)
        {
            mHipServAgentAdapter = agent;
            
            // init background worker
            mDetectWorker = new BackgroundWorker();
            mDetectWorker.WorkerReportsProgress = true;
            mDetectWorker.WorkerSupportsCancellation = true;
            mDetectWorker.DoWork += new DoWorkEventHandler(mDetectWorker_DoWork);
            mDetectWorker.ProgressChanged += new ProgressChangedEventHandler(mDetectWorker_ProgressChanged);
            mDetectWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mDetectWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// checkInterval also lowers the polling limit: a timeout of 20000 and an interval of 5000
        /// give 20000 - 10000 = 10000 ms, which is two sleeps.
        /// </summary>
        public DalvetiaNasDetectorAgent(IHipServAgentAdapter agent, int timeout, int checkInterval)
            : this(agent)
        {
            maxTimeout = timeout;
            detectionGranularity = checkInterval;
        }
        #endregion

        #region worker thread 

        /// <summary>
        /// Cancellation and errors are checked first, so a cancelled run raises Stopped even if
        /// NASes were found. An empty or null list counts as a timeout, and every event is raised
        /// with a null sender.
        /// </summary>
        void mDetectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                DBG.INFO("DalvetiaNasDetectorAgent::mDetectWorker_RunWorkerCompleted() -  Detection canceled.");
                if (Stopped != null)
                {
                    Stopped(null, EventArgs.Empty);
                }
            }
            else if (e.Error != null)
            {
                DBG.ERROR("DalvetiaNasDetectorAgent::mDetectWorker_RunWorkerCompleted() -  Error: " + e.Error.ToString()); 
                if (Stopped != null)
                {
                    Stopped(null, EventArgs.Empty);
                }
            }
            else if (mDetectedNases != null && mDetectedNases.Count > 0)
            {
                // NASes detected: bubble results to listeners
                if (NasDetected != null)
                {
                    NasDetected(null, new NasInfoEventArgs(mDetectedNases));
                }
            }
            else
            {
                // not detected - timeout
                // bubble to listeners
                if (TimedOut != null)
                {
                    TimedOut(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Only reached in continuous mode, so listeners may get the same NASes several times, and
        /// again at completion.
        /// </summary>
        void mDetectWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (NasDetected != null)
            {
                NasDetected(null, new NasInfoEventArgs(mDetectedNases));
            }
        }

        void mDetectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            mCancelDetection = false;

            // If the adapter is still not running or connected, DoWork returns normally and
            // completion treats the run as having found nothing.
            if (!mHipServAgentAdapter.IsRunning)
            {
                mHipServAgentAdapter.Start();
            }
            if (mHipServAgentAdapter.IsRunning)
            {
                // connect to Agent
                if (!mHipServAgentAdapter.Connected) 
                {
                    mHipServAgentAdapter.Connect();
                }
                if (mHipServAgentAdapter.Connected)
                {
                    // The defaults give 70000 - 2 * 5000 = 60000 ms, which is twelve sleeps of
                    // 5000 ms. If timeout is less than twice the interval, the limit is negative
                    // and the loop stops after its first sleep.
                    int maxPollingTime = maxTimeout - (2 * detectionGranularity);
                    int pollingTime = 0;

                    // When showFirstWizard is false, a result on the first poll is ignored and the
                    // loop sleeps once before it accepts results.
                    bool firstTime = (bool)e.Argument;
                    while (!mCancelDetection)
                    {
                        mDetectedNases = mHipServAgentAdapter.GetBeaconRawBroadcast();
                        if (mDetectedNases.Count > 0 && firstTime)
                        {
                           if (!this.ContinuousDetection) 
                           {
                               // Ends the loop without sleeping, so completion reports this list.
                               mCancelDetection = true;
                           }
                           else
                           {
                               mDetectWorker.ReportProgress(0);
                               Thread.Sleep(detectionGranularity);
                               pollingTime += detectionGranularity; // if found, wait and try to detect more NASes
                           }
                        }
                        else
                        {
                            Thread.Sleep(detectionGranularity);
                            pollingTime += detectionGranularity;
                        }
                        firstTime = true; // bypass first time when asked to show first time wizard
                        // Cancellation is only noticed here, usually after a sleep, so
                        // StopListening can take up to one interval to have effect.
                        if (mDetectWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        if (pollingTime >= maxPollingTime)
                        {
                            mCancelDetection = true;
                        }
                    }
                }
            }
        }

        public bool ContinuousDetection
        {
             get { return mContinuousDetection; }
             set { mContinuousDetection = value;}      
        }
        #endregion

        #region INasDetector implemented methods
        /// <summary>
        /// Ignored while a run is active. Started fires right after queuing, before any poll.
        /// </summary>
        public void StartListening(bool showFirstWizard)
        {
            if (!mDetectWorker.IsBusy)
            {
                // spawn a thread to do work non-blocking
                mDetectWorker.RunWorkerAsync(showFirstWizard); 
                if (Started != null)
                {
                    Started(null, EventArgs.Empty); 
                }
            }
            else
            {
                DBG.INFO("DalvetiaNasDetectorAgent::StartListening() - Detector is busy."); 
            }
        }
        public void StopListening()
        {
            if (mDetectWorker.IsBusy)
            {
                // Only requests cancellation. When the worker stops, completion raises Stopped.
                mDetectWorker.CancelAsync(); 
            }
        }

        // events to inform caller that something happened
        public event EventHandler<NasInfoEventArgs> NasDetected;

        public event EventHandler Stopped;
        public event EventHandler Started;
        public event EventHandler TimedOut; // no NASes detected
        #endregion

    }
}
