/*
 * Exercises DalvetiaNasDetectorAgent against a scripted helper agent and checks which event ends
 * each detection run. FakeAgent hands out queued beacon answers and counts the requests, Nases
 * builds those answers, and Detect subscribes to the detector's events, starts listening, can stop
 * it, and waits for the ending event. Each test queues answers, runs Detect, then checks the
 * outcome, the host names found and how many requests were made. The last test uses the pipe
 * adapter instead, checking that a failed command does not keep a second one, on another thread,
 * from returning.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using Gartelix.Dashboard.HelperAgentAdapter;
using Gartelix.Dashboard.NasListener;
using Xunit;

namespace Gartelix.Tests
{
    public class NasDetectorTests
    {
        /// <summary>
        /// Test double of the helper agent: each beacon request takes the next queued answer,
        /// and an empty list once the queue is empty.
        /// </summary>
        class FakeAgent : IHipServAgentAdapter
        {
            /// <summary>
            /// Each beacon request dequeues one answer, so the number queued decides how many
            /// requests return NAS entries.
            /// </summary>
            public Queue<List<NASDetectionInformation>> Answers = new Queue<List<NASDetectionInformation>>();
            /// <summary>
            /// Counted so tests can assert exactly how many detection passes the detector made.
            /// </summary>
            public int Requests;
            public bool Running;
            public bool Connected { get; private set; }
            public string PipeName { get { return "fake"; } }
            public bool IsRunning { get { return Running; } }
            public void Start() { Running = true; }
            public void Connect() { Connected = true; }
            public void Disconnect() { Connected = false; }

            public List<NASDetectionInformation> GetBeaconRawBroadcast()
            {
                Requests++;
                return Answers.Count > 0 ? Answers.Dequeue() : new List<NASDetectionInformation>();
            }

            /// <summary>
            /// The detector tests must not reach these commands; a call would fail the test with
            /// NotSupportedException.
            /// </summary>
            public HelperAgentResult MapDrives(string ipAddress, string userName, string password) { throw new NotSupportedException(); }
            public HelperAgentResult DisconnectDrives(string ipAddress) { throw new NotSupportedException(); }
            public HelperAgentResult OpenWebUI(string hipservName, string userName, string password) { throw new NotSupportedException(); }
            public HelperAgentResult OpenPreferences(string hipservName, string userName, string password) { throw new NotSupportedException(); }
            public HelperAgentResult BrowseFolders(string hipservName, string userName, string password) { throw new NotSupportedException(); }
            public StringDictionary GetMappedDrives() { throw new NotSupportedException(); }
            public void Abort() { }
        }

        static List<NASDetectionInformation> Nases(params string[] names)
        {
            List<NASDetectionInformation> list = new List<NASDetectionInformation>();
            foreach (string name in names)
            {
                // Only the host name varies; the tests compare nothing else.
                list.Add(new NASDetectionInformation("127.0.0.1", DateTime.UtcNow, name, "arm", "Dalvetia", 1));
            }
            return list;
        }

        /// <summary>
        /// Runs one detection and returns the name of the first event after Started, with the
        /// NasDetected list when there is one.
        /// </summary>
        static string Detect(DalvetiaNasDetectorAgent detector, bool showFirstWizard, bool stop, out List<NASDetectionInformation> found)
        {
            string outcome = null;
            List<NASDetectionInformation> nases = null;
            // Set only by the Started handler, and checked right after StartListening returns, so
            // Started must be raised before that call returns.
            bool started = false;
            ManualResetEvent done = new ManualResetEvent(false);
            detector.Started += (s, e) => started = true;
            // Handlers are attached before StartListening so an ending event raised early is not
            // missed; done releases the wait below.
            detector.NasDetected += (s, e) => { nases = e.NasInfo; outcome = "NasDetected"; done.Set(); };
            detector.TimedOut += (s, e) => { outcome = "TimedOut"; done.Set(); };
            detector.Stopped += (s, e) => { outcome = "Stopped"; done.Set(); };

            detector.StartListening(showFirstWizard);
            Assert.True(started);
            if (stop)
            {
                // Lets the detector make some requests before it is stopped.
                Thread.Sleep(100);
                detector.StopListening();
            }
            // Fails the test if no NasDetected, TimedOut or Stopped event arrives within ten
            // seconds.
            Assert.True(done.WaitOne(10000));
            found = nases;
            return outcome;
        }

        [Fact]
        public void ReportsEveryNasFound()
        {
            FakeAgent agent = new FakeAgent();
            agent.Answers.Enqueue(Nases("one", "two"));
            List<NASDetectionInformation> found;
            // With the first wizard on, the very first answer is reported, so one request yields
            // both names.
            Assert.Equal("NasDetected", Detect(new DalvetiaNasDetectorAgent(agent, 1000, 20), true, false, out found));
            Assert.Equal(new[] { "one", "two" }, found.ConvertAll(n => n.HostName));
            Assert.True(agent.Running);
            Assert.True(agent.Connected);
            Assert.Equal(1, agent.Requests);
        }

        [Fact]
        public void SkipsTheFirstPassWithoutTheFirstWizard()
        {
            FakeAgent agent = new FakeAgent();
            agent.Answers.Enqueue(Nases("known"));
            agent.Answers.Enqueue(Nases("new"));
            List<NASDetectionInformation> found;
            // Without the first wizard, the first answer ("known") is passed over and the second
            // pass reports "new", so two requests are expected.
            Assert.Equal("NasDetected", Detect(new DalvetiaNasDetectorAgent(agent, 1000, 20), false, false, out found));
            Assert.Equal("new", found[0].HostName);
            Assert.Equal(2, agent.Requests);
        }

        [Fact]
        public void TimesOutWhenNoNasAnswers()
        {
            FakeAgent agent = new FakeAgent();
            List<NASDetectionInformation> found;
            Assert.Equal("TimedOut", Detect(new DalvetiaNasDetectorAgent(agent, 200, 20), true, false, out found));
            // The queue is empty, so every request returns an empty list; the test expects
            // TimedOut after exactly eight requests.
            Assert.Equal(8, agent.Requests);
        }

        [Fact]
        public void StopsWhenAsked()
        {
            FakeAgent agent = new FakeAgent();
            List<NASDetectionInformation> found;
            DalvetiaNasDetectorAgent detector = new DalvetiaNasDetectorAgent(agent, 60000, 20);
            // With continuous detection on and only empty answers, the test expects the run to end
            // with Stopped from StopListening.
            detector.ContinuousDetection = true;
            Assert.Equal("Stopped", Detect(detector, true, true, out found));
        }

        [Fact]
        public void AFailedHelperCommandDoesNotBlockTheNext()
        {
            DalvetiaHipServAgentAdapter agent = new DalvetiaHipServAgentAdapter(@"\\.\pipe\none");
            // The first command is expected to throw because no pipe named none exists.
            Assert.Throws<NullReferenceException>(() => agent.GetMappedDrives());
            Thread next = new Thread(() => Assert.Throws<NullReferenceException>(() => agent.DisconnectDrives("127.0.0.1")));
            next.IsBackground = true;
            next.Start();
            // If the failed command left the adapter blocked, the second thread would not finish
            // within five seconds and Join would return false.
            Assert.True(next.Join(5000));
        }
    }
}
