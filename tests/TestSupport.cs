using RestSharp;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Net;
using System.Threading.Tasks;
using Xunit;

// Mono posts every form's awaits to the thread that first used Windows Forms, so every test, and every
// test's await, runs on one worker thread: parallelization on with at most one thread, and the
// "aggressive" algorithm of xunit.runner.json. Test classes then take turns at their awaits; a test
// without await runs alone. With parallelization off, or the default algorithm, a test goes on after
// an await on any thread of the pool.
[assembly: CollectionBehavior(MaxParallelThreads = 1)]

namespace OpenVPNManager.Tests
{
    internal static class TestSupport
    {
        internal const string ServerList = "[{\"sira\":1,\"svname\":\"TR1\",\"ipadr\":\"198.51.100.11\",\"country\":\"TR\",\"pre\":0,\"udp_config\":\"a.ovpn\",\"tcp_config\":\"b.ovpn\",\"game\":1,\"torrent\":0,\"svprivate\":0,\"online\":5,\"fastsv\":1}]";

        internal static Task<RestResponse> Reply(RestRequest request, HttpStatusCode code, string content)
        {
            return Task.FromResult(new RestResponse(request) { StatusCode = code, ResponseStatus = ResponseStatus.Completed, Content = content });
        }

        internal static RestRequest Request(string operation)
        {
            return new RestRequest("api.php", Method.Get).AddParameter("process", operation, true);
        }

        /// <summary>The build output of the Windows stand-in, stubs/WindowsTools/bin.</summary>
        internal static readonly string WindowsToolsFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/WindowsTools/bin"));

        /// <summary>
        /// A fresh local application data folder and Windows stand-in state, with the stand-in's
        /// system tools first on PATH, for as long as the returned object lives.
        /// </summary>
        internal static IDisposable Windows(string folder, string msiExitCode = null)
        {
            string tools = Path.Combine(WindowsToolsFolder, "tools");
            var saved = new[] { "XDG_DATA_HOME", "IXLELIA_WINDOWS_STATE", "PATH", "IXLELIA_MSIEXEC_EXIT" }.ToDictionary(n => n, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            Environment.SetEnvironmentVariable("IXLELIA_WINDOWS_STATE", Path.Combine(folder, "state"));
            Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + saved["PATH"]);
            Environment.SetEnvironmentVariable("IXLELIA_MSIEXEC_EXIT", msiExitCode);
            return new Restore(() => { foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value); });
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;
            internal Restore(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }

        internal static object Call(object target, string method, params object[] arguments)
        {
            try { return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        internal static T Property<T>(object target, string name)
        {
            return (T)target.GetType().GetProperty(name).GetValue(target);
        }

        /// <summary>A ZIP in folder with one entry per "name|content".</summary>
        internal static string Archive(string folder, params string[] entries)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (string entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry.Split('|')[0]).Open())) writer.Write(entry.Split('|').Last());
            return path;
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ixlelia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
