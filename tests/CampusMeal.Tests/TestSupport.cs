using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// The server's port, the desktop's UI thread and the drive folder are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CampusMeal.Tests
{
    internal static class TestSupport
    {
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        public static object Call(Type type, object target, string name, params object[] args) =>
            type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }

    /// <summary>Reads what the server launcher appends to today's log after this reader was made.</summary>
    internal sealed class ServerLog
    {
        private readonly string file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CampusMeal", "logs", "server-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        private readonly long start;

        public ServerLog() { start = File.Exists(file) ? new FileInfo(file).Length : 0; }

        public string Text()
        {
            if (!File.Exists(file)) return "";
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
    }
}
