/*
 * Each test starts a fresh game with Start, then plays action lines like those Session.Do reads
 * through Play, and checks the screen text Play returns and the plugin's Log. Portal numbers count
 * from 1 in build order, and the two numbers after "build" or "old" are x and z. J8 and J9 also
 * run a second game process from StartPeer with the two ports crossed and send it actions on its
 * standard input. They use Until to wait for text in either game's output before asserting.
 */
using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job, each started the way a player starts it.
    /// </summary>
    public sealed class JobTests : GameTest
    {
        /// <summary>
        /// Nothing is played here: the startup and catalog lines must come from loading and
        /// spawning alone.
        /// </summary>
        [Fact]
        public void J1_LoadStartsThePluginItsPatchesAndItsFrames()
        {
            Start();
            Assert.Contains("Startup: first spawn requested catalog check.", Log);
            Assert.Contains("Catalog: world session ready, records=0.", Log);
        }

        [Fact]
        public void J2_CatalogIsSavedPerCharacterAndBackAfterARelog()
        {
            Start();
            Play("build 10 0", "build 1500 0", "wait 6", "name 1 Home", "name 2 Woods", "relog");
            Assert.Contains("Catalog: loaded 2 portals.", Log);
            // The text line just above the button is the heading for the portal at x 1500, in the
            // order Describe prints a dialog.
            Assert.Contains("Black Forest\n  [Woods]", Play("choose 1", "click Select a portal"));
        }

        [Fact]
        public void J3_NamingWritesThePortalsNameAndTheCatalogFollowsARename()
        {
            Start();
            Play("build 10 0", "build 20 0", "wait 6", "name 1 Home", "name 2 Far", "name 2 Harbor");
            string list = Play("choose 1", "click Select a portal");
            Assert.Contains("[Harbor]", list);
            Assert.DoesNotContain("[Far]", list);
            // The second entry of the game's portal list keeps an empty s_tag, so naming leaves
            // the game's own tag alone.
            Assert.Equal("", ZDOMan.instance.GetPortalList()[1].GetString(ZDOVars.s_tag, ""));
        }

        [Fact]
        public void J4_DestinationDialogListsSelectsAndSaves()
        {
            Start();
            Play("build 10 0", "wait 6");
            Assert.Contains("message: Name this portal before choosing a destination.", Play("choose 1"));
            Assert.Contains("message: No known destinations yet.", Play("name 1 Home", "choose 1"));
            Play("build 2500 0", "wait 6", "name 2 Marsh");
            // The exact order expected: the dialog's two buttons first, then the text line and the
            // destination button for portal 2 at x 2500.
            Assert.Contains("dialog: Choose destination\n  [OK]\n  [Select a portal]\n  Swamp\n  [Marsh]", Play("choose 1", "click Select a portal"));
            Assert.Contains("[Marsh - Swamp]", Play("click Marsh"));
            Assert.Contains("message: Portal destination selected.", Play("click OK"));
        }

        [Fact]
        public void J5_TravelFollowsTheRouteDropsAnUnansweredOneThenTheGamesLinkApplies()
        {
            Start();
            // Two saved portals share the tag Dock, so after the relog, entering portal 1 puts the
            // player at x 2500 beside portal 2.
            Play("old 40 0 Dock", "old 2500 0 Dock", "relog");
            Assert.Contains("player at (2500.0, 0.0, 2.0)", Play("enter 1"));
            // A notice for a portal that nothing answers. Once it is chosen, entering reports it
            // removed, and the next entry falls back to the tag link.
            Notice(Guid.NewGuid().ToString(), "Ghost", new Vector3(1500, 0, 0));
            Play("choose 1", "click Dock - Swamp", "click Ghost", "click OK");
            Assert.Contains("message: Destination portal did not respond and was removed from your list.", Play("enter 1"));
            Assert.Contains("player at (2500.0, 0.0, 2.0)", Play("enter 1"));
        }

        [Fact]
        public void J6_ABrokenPortalLeavesTheCatalogTheOpenDialogAndTheRoutesToIt()
        {
            Start();
            Play("build 10 0", "build 20 0", "build 30 0", "wait 6", "name 1 Home", "name 2 Far", "name 3 Near");
            Play("choose 1", "click Select a portal", "click Far", "click OK", "choose 1", "click Far - Meadows");
            // Portal 2 is destroyed while portal 1's destination dialog is open with Far as its
            // route. The open list must lose Far and keep Near.
            string list = Play("destroy 2");
            Assert.DoesNotContain("[Far", list);
            Assert.Contains("[Select a portal]", list);
            Assert.Contains("[Near]", list);
            Assert.DoesNotContain("message:", Play("enter 1"));
            Assert.Contains("Catalog: destroyed portal removed", Log);
            Assert.Contains("Peer: announced 2 guid=" + DiscoveredGuid(1), Log);
        }

        [Fact]
        public void J7_TagLinkedPortalsFromBeforeThePluginGetNamesAndRoutes()
        {
            Start();
            Play("old 40 0 Dock", "old 2500 0 Dock", "relog");
            Assert.Contains("[Dock - Swamp]", Play("choose 1"));
            Assert.Contains("[Dock - Meadows]", Play("choose 2"));
        }

        [Fact]
        public void J8_NoticesFromAnotherGameReachTheCatalog()
        {
            // The peer uses 47101 as its port and 47102 as its peer, and this game takes them the
            // other way round. Until waits for the peer to finish starting first.
            StringBuilder host = new StringBuilder();
            using Process peer = StartPeer(47101, 47102, host);
            Until(() => host.ToString().Contains("Startup: complete"));
            Start(false, 47102, 47101);
            Play("build 20 0", "wait 6", "name 1 Camp");
            // Three actions in one write reach the peer's reader thread as three separate lines.
            peer.StandardInput.WriteLine("build 10 0\nwait 6\nname 1 Harbor");
            Until(() => Count("Catalog: peer portal") == 2);
            Assert.Contains("Meadows\n  [Harbor]", Play("choose 1", "click Select a portal"));
            peer.StandardInput.WriteLine("destroy 1");
            Until(() => Log.Contains("Catalog: peer removed"));
            Assert.Contains("No known destinations yet.", Play("choose 1"));
            peer.StandardInput.Close();
        }

        [Fact]
        public void J9_JoiningExchangesCatalogsAndChecksNewPortals()
        {
            StringBuilder host = new StringBuilder();
            using Process peer = StartPeer(47103, 47104, host);
            // The peer builds before this game joins, so the portal at x 10 is not yet known to
            // the joiner.
            peer.StandardInput.WriteLine("build 10 0\nwait 6");
            Until(() => host.ToString().Contains("Catalog: discovered guid="));
            Start(false, 47104, 47103);
            Until(() => Log.Contains("Peer: received snapshot batch"));
            Assert.Contains("Peer: snapshot requested by peer=", host.ToString());
            Assert.Contains("known=False near=(10.0, 0.0, 0.0)", Log);
            peer.StandardInput.Close();
        }

        [Fact]
        public void J10_SavedPortalsThatAreGoneAreRemovedAfterSpawning()
        {
            Start();
            Play("build 10 0", "wait 6", "name 1 Home");
            // Ghost is noticed at x 1500, where nothing was built, so the check after the relog
            // finds it gone.
            Notice(Guid.NewGuid().ToString(), "Ghost", new Vector3(1500, 0, 0));
            Play("relog", "wait 1");
            Assert.Contains("known=True syncs=0 removed=True", Log);
            Assert.Contains("No known destinations yet.", Play("choose 1"));
        }

        [Fact]
        public void J11_TheWheelZoomsTheCameraExceptWhileTheDialogIsOpen()
        {
            Start();
            Assert.Contains("camera distance 3.0", Play("scroll"));
            Play("build 10 0", "build 20 0", "wait 6", "name 1 Home", "name 2 Far", "choose 1");
            Assert.Contains("camera distance 3.0", Play("scroll"));
            // Outside a frame, the value set reads back unchanged. It is then cleared so later
            // frames see no wheel.
            ZInput.SetMouseScrollWheel(0.1f);
            Assert.Equal(0.1f, ZInput.GetMouseScrollWheel());
            ZInput.SetMouseScrollWheel(0f);
        }
    }
}
