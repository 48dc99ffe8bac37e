using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VRSketch4;
using Xunit;

namespace VRSketch.Tests
{
    // The app's persisted settings, and its background threads handing results back.
    public class ModelStorageTests
    {
        static T WaitFor<T>(Func<(bool, T)> poll)
        {
            for (int i = 0; i < 500; i++)
            {
                var (done, value) = poll();
                if (done)
                    return value;
                Thread.Sleep(10);
            }
            throw new TimeoutException();
        }

        [Fact]
        public void SettingsWrittenAreReadBackOnTheNextStart()
        {
            string path = Path.Combine(Path.GetTempPath(), "vrsketch-test-" + Guid.NewGuid(), "settings.json");
            MessageBox.SettingsPath = path;
            Assert.Equal("1", MessageBox.ReadRegistry("unity_show_all_tools", "1"));    // nothing saved yet: the default
            MessageBox.WriteRegistry("unity_skybox", "sunset");
            MessageBox.WriteRegistryLazy("unity_edge_width", "2.5");
            MessageBox.WriteRegistryLazy("unity_edge_width", "3");                      // the last lazy value wins

            MessageBox.SettingsPath = path;          // as a new start: pending values written, the file read again
            Assert.True(File.Exists(path));
            Assert.Equal("sunset", MessageBox.ReadRegistry("unity_skybox"));
            Assert.Equal("3", MessageBox.ReadRegistry("unity_edge_width", ""));
            Assert.Equal("", MessageBox.ReadRegistry("unity_note_laser"));

            File.WriteAllText(path, "not json");      // a damaged file: the defaults, no crash
            MessageBox.SettingsPath = path;
            Assert.Equal("1", MessageBox.ReadRegistry("unity_skybox", "1"));
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void ComputeRunsOffTheMainThreadAndHandsItsAnswerBack()
        {
            int main_thread = Thread.CurrentThread.ManagedThreadId;
            var compute = new BkgndThread.Compute<int>(() => Thread.CurrentThread.ManagedThreadId);
            int worker = WaitFor(() => (compute.TryGetAnswer(out int answer), answer));
            Assert.NotEqual(main_thread, worker);

            var failing = new BkgndThread.Compute<string>(() => throw new InvalidOperationException("logged"));
            Assert.Null(WaitFor(() => (failing.TryGetAnswer(out string answer), answer)));     // answered, default value

            var interrupted = new BkgndThread.Compute<int>(delegate (BkgndThread.Compute<int> self)
            {
                while (!self.interrupt)
                    Thread.Sleep(1);
                return -1;
            });
            Assert.False(interrupted.TryGetAnswer(out _));
            interrupted.interrupt = true;
            Assert.Equal(-1, WaitFor(() => (interrupted.TryGetAnswer(out int answer), answer)));
        }

        [Fact]
        public void DispatcherRunsOnlyTheLatestRequestWaiting()
        {
            var dispatcher = new BkgndThread.Dispatcher();
            var ran = new List<int>();
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            dispatcher.Schedule(() => { started.Set(); release.Wait(); lock (ran) ran.Add(0); });
            Assert.True(started.Wait(5000));         // request 0 is running
            for (int i = 1; i <= 3; i++)
            {
                int n = i;
                dispatcher.Schedule(() => { lock (ran) ran.Add(n); });
            }
            release.Set();
            WaitFor(() => { lock (ran) return (ran.Count == 2, 0); });
            Thread.Sleep(50);
            Assert.Equal(new[] { 0, 3 }, ran);
        }
    }
}
