/*
 * Integration tests that drive a running game session through helper calls and assert on its log
 * and on dialog output. They cover how the saved portal catalog loads bad data, how peer notices
 * and snapshot batches are checked, how the startup check treats unanswered portals, and how the
 * portal dialog is ordered. Each test begins with Start, then uses Relog or Play to act, and
 * checks the text that results.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules that the jobs rest on: the saved catalog, peer notices, snapshots, the startup check and the dialog.
    /// </summary>
    public sealed class RuleTests : GameTest
    {
        [Fact]
        public void CatalogLoadIgnoresForeignCorruptAndOverlongData()
        {
            Start();
            // A catalog whose first value is 2 instead of 1 counts as an unsupported format, so
            // the saved data is ignored.
            Relog(package => { package.Write(2); package.Write(0); });
            Assert.Contains("Catalog: unsupported format; ignoring saved data.", Log);
            Player.m_localPlayer.m_customData["Minofen.PortalSelector.CatalogGuidV1." + World] = "not base64";
            Play("relog");
            Assert.Contains("Catalog: load failed (FormatException).", Log);
            // The header promises 2 records but only one follows, so reading runs off the end and
            // the session starts with no records.
            Relog(package => { package.Write(1); package.Write(2); Record(package, Guid.NewGuid().ToString()); });
            Assert.Contains("Catalog: load failed (EndOfStreamException).\n[Debug  :Portal Selector] Catalog: world session ready, records=0.", Log);
            string guid = Guid.NewGuid().ToString();
            // Of three records only one is kept: the repeated Guid counts once and the empty Guid
            // is dropped.
            Relog(package => { package.Write(1); package.Write(3); Record(package, guid); Record(package, guid); Record(package, Guid.Empty.ToString()); });
            Assert.Contains("Catalog: loaded 1 portals.", Log);
            // 10001 records are written but 10000 are loaded, so the load is capped.
            Relog(package => { package.Write(1); package.Write(10001); for (int i = 0; i <= 10000; i++) Record(package, Guid.NewGuid().ToString()); });
            Assert.Contains("Catalog: loaded 10000 portals.", Log);
        }

        [Fact]
        public void PeerNoticesAreCheckedBeforeTheyApply()
        {
            Start();
            string guid = Guid.NewGuid().ToString();
            Vector3 position = new Vector3(1500, 0, 0);
            Notice(guid, "Ghost", position, format: 3);
            Notice(guid, "Ghost", position, kind: 3);
            Notice(guid, "Ghost", position, hasId: false);
            Notice("not a guid", "Ghost", position);
            Notice(Guid.Empty.ToString(), "Ghost", position);
            Notice(guid, new string('x', 51), position);
            Notice(guid, "Ghost", new Vector3(float.NaN, 0, 0));
            Notice(guid, "Ghost", position, world: World + 1);
            Notice(guid, "Ghost", position, padding: 500);
            ZPackage truncated = new ZPackage();
            truncated.Write(2);
            // A package holding only the value 2 is cut short, so reading it fails with
            // EndOfStreamException.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, NoticeRpc, truncated);
            Play("wait 0.1");
            Assert.Equal(0, Count("Catalog: peer portal"));
            Assert.Contains("Peer: invalid portal notice (EndOfStreamException).", Log);
            // A valid notice is applied once; then a kind 2 notice for the same Guid, with no id
            // and no name, removes it.
            Notice(guid, "Ghost", position);
            Notice(guid, "", Vector3.zero, kind: 2, hasId: false);
            Play("wait 0.1");
            Assert.Equal(1, Count("Catalog: peer portal"));
            Assert.Contains("Catalog: peer removed guid=" + guid, Log);
        }

        [Fact]
        public void SnapshotsGoInBatchesOf48AndABadCountDropsTheBatch()
        {
            Start();
            // With 100 records the batches of 48 start at offsets 0, 48 and 96, so the last one
            // holds 100 - 96 = 4.
            Relog(package => { package.Write(1); package.Write(100); for (int i = 0; i < 100; i++) Record(package, Guid.NewGuid().ToString()); });
            Assert.Contains("Peer: sent snapshot batch peer=0 offset=48 count=48.", Log);
            Assert.Contains("Peer: sent snapshot batch peer=0 offset=96 count=4.", Log);
            Assert.DoesNotContain("Peer: snapshot requested by", Log);
            // Reply(49) claims 49 entries but sends only 48, so that whole batch is dropped;
            // Reply(48) matches and is received.
            Reply(49);
            Reply(48);
            Assert.DoesNotContain("count=49", Log);
            Assert.Contains("Peer: received snapshot batch peer=" + ZDOMan.GetSessionID() + " count=48.", Log);
        }

        [Fact]
        public void StartupCheckTakesACandidateOnceResumesAndDropsItWithoutRemoving()
        {
            Start();
            Play("wait 1");
            string guid = Guid.NewGuid().ToString();
            // Both entries carry the same Guid, yet it is queued only once. After the wait it is
            // reported unanswered and is not removed.
            Reply(2, guid);
            Assert.Contains("Startup: resumed check for peer portals.", Log);
            Assert.Equal(1, Count("Startup: queued guid=" + guid));
            Play("wait 1");
            Assert.Contains("Startup: unanswered guid=" + guid + " known=False syncs=0 removed=False.", Log);
        }

        [Fact]
        public void ClientStartupCheckWaitsTwoAreaSyncsAndFiveSeconds()
        {
            Start(false);
            // On a client, the portal stays live through the first 6 seconds after relog; it is
            // removed only after 4 more, once syncs reaches 3.
            Play("build 600 0", "wait 6");
            Notice(Guid.NewGuid().ToString(), "Ghost", new Vector3(1500, 0, 0));
            Play("relog", "wait 6");
            Assert.Contains("Startup: live portal guid=" + DiscoveredGuid(0), Log);
            Assert.DoesNotContain("removed=True", Log);
            Play("wait 4");
            Assert.Contains("known=True syncs=3 removed=True", Log);
        }

        [Fact]
        public void ClientTravelPausesTheStartupCheckAndDropsAnUnansweredDestination()
        {
            Start(false);
            Play("build 10 0", "wait 6", "name 1 Home");
            Notice(Guid.NewGuid().ToString(), "Ghost", new Vector3(1500, 0, 0));
            // Home is linked to the notice-only Ghost portal before the relog, so entering Home
            // sends travel toward a destination that never answers.
            Play("choose 1", "click Select a portal", "click Ghost", "click OK", "relog", "wait 5");
            Play("enter 1");
            Assert.Contains("Startup: travel paused check guid=", Log);
            Assert.Contains("message: Destination portal did not respond and was removed from your list.", Play("wait 8"));
        }

        [Fact]
        public void DialogOrdersByBiomeDistanceAndNameAndFollowsChangesWhileOpen()
        {
            Start();
            Play("build 10 0", "build 300 0", "build 100 0", "build 0 300", "build 0 6500", "build 0 -7000", "build 1500 0", "wait 6");
            Play("name 1 Home", "name 2 Alpha", "name 3 Zed", "name 4 Beta", "name 5 North", "name 6 South", "name 7 Woods");
            // Home is the chosen portal and is left out. The other portals are grouped in the
            // order Meadows, Black Forest, Ashlands, Deep North.
            Assert.Contains("Meadows\n  [Zed]\n  [Alpha]\n  [Beta]\n  Black Forest\n  [Woods]\n  Ashlands\n  [South]\n  Deep North\n  [North]\n",
                Play("choose 1", "click Select a portal"));
            // The fourth portal built, at (0, 0, 300), is renamed Aardvark while the dialog is
            // open; Beta disappears and Aardvark is listed after Zed.
            Notice(DiscoveredGuid(3), "Aardvark", new Vector3(0, 0, 300));
            Assert.Contains("Meadows\n  [Zed]\n  [Aardvark]\n  [Alpha]\n  Black Forest", Play("wait 0.1"));
            // The third portal built, Zed, is destroyed, so it drops out of the open list.
            Assert.Contains("Meadows\n  [Aardvark]\n  [Alpha]\n  Black Forest", Play("destroy 3"));
        }

        /// <summary>
        /// A snapshot batch from a peer that says it holds count entries, of new Guids unless one is given.
        /// </summary>
        private static void Reply(int count, string guid = null)
        {
            ZPackage package = new ZPackage();
            package.Write(1); package.Write(World); package.Write(count);
            // Only min(count, 48) entries are written, so a count above 48 claims more entries
            // than the package holds.
            foreach (int _ in Enumerable.Range(0, Math.Min(count, 48)))
            {
                package.Write(guid ?? Guid.NewGuid().ToString()); package.Write(new Vector3(10, 0, 0));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, SnapshotReplyRpc, package);
        }
    }
}
