using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests share the process-wide IZ_ variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FolderOrg.Tests
{
    /// <summary>A fresh data folder (IZ_DATA_DIR) and target folder for each test.</summary>
    public abstract class TempDirs : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "folderorg-" + Guid.NewGuid().ToString("N"));
        protected readonly string Data, Target;

        protected TempDirs()
        {
            Data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
            Target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", Data);
            Environment.SetEnvironmentVariable("IZ_RECENT_SEC", "0");
        }

        /// <summary>Writes a file (or folder) in the target, dated daysOld days ago.</summary>
        protected string Put(string name, int daysOld = 2, bool dir = false)
        {
            string p = Path.Combine(Target, name);
            DateTime when = DateTime.Now.AddDays(-daysOld);
            if (dir)
            {
                Directory.CreateDirectory(p);
                File.WriteAllText(Path.Combine(p, "in.txt"), "x");
                File.SetLastWriteTime(Path.Combine(p, "in.txt"), when);
                Directory.SetLastWriteTime(p, when);
                Directory.SetCreationTime(p, when);
            }
            else
            {
                File.WriteAllText(p, name);
                File.SetLastWriteTime(p, when);
                File.SetCreationTime(p, when);
            }
            return p;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", null);
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>Runs what the program posts back on the test's own thread, as Application.Run would (Mono's own context posts to the first UI thread).</summary>
    sealed class Here : SynchronizationContext
    {
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        public override void Post(SendOrPostCallback d, object state) { work.Add(() => d(state)); }
        public void RunOne() { if (work.TryTake(out Action a, 10)) a(); }
        public void RunUntil(Task t) { while (!t.IsCompleted) RunOne(); }
    }
}
