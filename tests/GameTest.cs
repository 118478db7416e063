using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One stand-in game a test, started and played as the example does; the plugin's log is read from the console.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected const string NoticeRpc = "Minofen.PortalSelector.PortalNoticeV2", SnapshotReplyRpc = "Minofen.PortalSelector.SnapshotReplyV1";
        protected const long World = 12345;
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private Session _session;

        protected GameTest() { Console.SetOut(_log); }
        protected string Log => _log.ToString();

        protected void Start(bool server = true, int port = 0, int peer = 0) { _session = new Session(server, World, port, peer); }
        protected string Play(params string[] actions) => string.Concat(actions.Select(_session.Do));
        protected int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;
        protected string DiscoveredGuid(int index) => Regex.Matches(Log, "Catalog: discovered guid=([0-9a-f-]+)")[index].Groups[1].Value;

        /// <summary>
        /// A peer notice as another game of this world sends it, handed to this game's routed RPC.
        /// </summary>
        protected static void Notice(string guid, string name, Vector3 position, int kind = 1, int format = 2, long world = World, bool hasId = true, int padding = 0)
        {
            ZPackage package = new ZPackage();
            package.Write(format); package.Write(world); package.Write(kind);
            package.Write(hasId ? new ZDOID(99L, 1u) : ZDOID.None);
            package.Write(guid); package.Write(name); package.Write(position);
            package.Write(new byte[padding]);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, NoticeRpc, package);
        }

        /// <summary>
        /// Writes the character's saved catalog for this world, as format, count and records, and logs in again.
        /// </summary>
        protected void Relog(Action<ZPackage> write)
        {
            ZPackage package = new ZPackage();
            write(package);
            Player.m_localPlayer.m_customData["Minofen.PortalSelector.CatalogGuidV1." + World] = Convert.ToBase64String(package.GetArray());
            Play("relog");
        }
        protected static void Record(ZPackage package, string guid, string name = "Saved")
        {
            package.Write(guid); package.Write(name); package.Write(new Vector3(5000, 0, 0)); package.Write(1);
        }

        /// <summary>
        /// Another game, the example started as its own process with the ports crossed.
        /// </summary>
        protected static Process StartPeer(int port, int peer, StringBuilder output)
        {
            Process process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" --port " + port + " --peer " + peer)
            { RedirectStandardInput = true, RedirectStandardOutput = true });
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Runs this game's frames, in real time, until the condition holds.
        /// </summary>
        protected static void Until(Func<bool> condition)
        {
            for (int frame = 0; frame < 300 && !condition(); frame++)
            {
                Thread.Sleep(100);
                Engine.RunFrame(0.1f);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            _session?.Dispose();
            Console.SetOut(_console);
        }
    }
}
