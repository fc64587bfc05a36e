/*
 * Tests the room protocol carried on the plugin's event code. Message arrays start with 6 and a
 * kind byte: 1 for the host's settings (enabled, cinematic drop, trapped crates) and 2 for a
 * client's request. The host tests watch PhotonServer.Sent after room and player changes. The
 * client tests deliver host messages with PhotonServer.Deliver and step time to follow the request
 * retries and the fallback when no answer comes.
 */
using System.Linq;
using Care_Packages.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Care_Packages.Tests
{
    /// <summary>Room sync: the host's settings and visuals, a client's requests and its fallback.</summary>
    public class NetTests : WorldTest
    {
        /// <summary>
        /// Indices 2 to 4 hold the Enabled, CinematicDrop and TrappedCarePackages values, true,
        /// true and false by default, as the changed message later in the first test shows.
        /// </summary>
        private static readonly object[] Settings = { 6, (byte)1, true, true, false };
        private static readonly object[] Request = { 6, (byte)2 };

        [Fact]
        public void TheHostSendsItsSettingsOnJoinOnEntryOnRequestAfterChangesAndOnBecomingMaster()
        {
            CarePackagesPlugin plugin = Host.LoadPlugin();
            PhotonServer.CreateRoom();
            SentEvent joined = Assert.Single(PhotonServer.Sent);
            Assert.Equal((HostNet.EventCode, ReceiverGroup.Others), (joined.Code, joined.Receivers));
            Assert.Equal(Settings, Content(joined));

            PhotonServer.Sent.Clear();
            Player guest = PhotonServer.PlayerEnters();
            // A new player gets the settings about half a second after entering: nothing at 0.46
            // s, one message at 0.52 s.
            Engine.Run(0.46f);
            Assert.Empty(PhotonServer.Sent);
            Engine.Run(0.06f);
            Assert.Equal(Settings, Content(Assert.Single(PhotonServer.Sent)));

            PhotonServer.Sent.Clear();
            // A request is answered at once, with no delay.
            PhotonServer.Deliver(guest, HostNet.EventCode, Request);
            Assert.Equal(Settings, Content(Assert.Single(PhotonServer.Sent)));

            PhotonServer.Sent.Clear();
            // Three changes within 0.2 s give a single message carrying all three new values, sent
            // between 0.42 and 0.48 s after the first change.
            plugin.EnabledConfig.Value = false;
            Engine.Run(0.1f);
            plugin.CinematicDropConfig.Value = false;
            Engine.Run(0.1f);
            plugin.TrappedCarePackagesConfig.Value = true;
            Engine.Run(0.22f);
            Assert.Empty(PhotonServer.Sent);
            Engine.Run(0.06f);
            Assert.Equal(new object[] { 6, (byte)1, false, false, true }, Content(Assert.Single(PhotonServer.Sent)));

            // Losing and then regaining master sends the current settings once, at once.
            PhotonServer.SwitchMaster(guest);
            PhotonServer.Sent.Clear();
            PhotonServer.SwitchMaster(PhotonNetwork.LocalPlayer);
            Assert.Equal(new object[] { 6, (byte)1, false, false, true }, Content(Assert.Single(PhotonServer.Sent)));
        }

        [Fact]
        public void AClientPlaysTheHostsVisualsNeverSpawnsAndFallsBackWhenTheHostIsSilent()
        {
            Start(cinematic: true, crates: 2);
            LitFlare(Vector3.zero);
            // The host's 21 seconds produce four messages: the settings, the flyby and one drop
            // per crate.
            Engine.Run(21f);
            object[][] hostSent = PhotonServer.Sent.Select(Content).ToArray();
            Assert.Equal(4, hostSent.Length);

            NewWorld();
            Host.LoadPlugin();
            Engine.LoadScene("Level", Host.BuildScene);
            Player host = PhotonServer.JoinRoom();
            LitFlare(Vector3.zero);
            // The one request to the master comes from joining, as the rejoin below shows;
            // lighting a flare as a client adds none.
            SentEvent request = Assert.Single(PhotonServer.Sent);
            Assert.Equal(ReceiverGroup.MasterClient, request.Receivers);
            Assert.Equal(Request, Content(request));
            Engine.Run(1f);
            foreach (object[] content in hostSent)
                PhotonServer.Deliver(host, HostNet.EventCode, content);
            Assert.Contains("Host config sync applied.", Log);
            Assert.NotNull(Find("CP_DropHeli"));
            // From the host's messages the client plays the flyby and two falling crates, but it
            // never spawns real crates and sends nothing more.
            Engine.Run(20f);
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "CP_FallingLuggage"));
            Engine.Run(6f);
            Assert.Single(PhotonServer.Sent);
            Assert.Null(Find("CP_FallingLuggage"));
            Assert.Empty(Crates());
            Assert.DoesNotContain("Host does not appear", Log);

            PhotonServer.Leave();
            PhotonServer.Sent.Clear();
            PhotonServer.JoinRoom();
            // After rejoining with no answer, the client repeats its request every two seconds:
            // one at join, a second by 2.1 s and six by 11.9 s. After 12.1 s it stops and falls
            // back to vanilla host mode.
            Engine.Run(1.9f);
            Assert.Single(PhotonServer.Sent);
            Engine.Run(0.2f);
            Assert.Equal(2, PhotonServer.Sent.Count);
            Engine.Run(9.8f);
            Assert.Equal(6, PhotonServer.Sent.Count);
            Assert.DoesNotContain("Host does not appear", Log);
            Engine.Run(0.2f);
            Assert.Equal(6, PhotonServer.Sent.Count);
            Assert.All(PhotonServer.Sent, s => Assert.Equal(Request, Content(s)));
            Assert.Contains("Host does not appear to have Care Packages — cinematic extras off.", Log);
            Assert.True(HostNet.VanillaHostMode);
        }

        [Fact]
        public void EventsFromOthersOtherProtocolsOrTooShortChangeNothingAndLeavingClears()
        {
            Host.LoadPlugin();
            Engine.LoadScene("Level", Host.BuildScene);
            Player host = PhotonServer.JoinRoom();
            Player other = PhotonServer.PlayerEnters();
            // A valid flyby message: protocol 6, kind 3 and eleven values, the last a double time
            // stamp.
            object[] heli = { 6, (byte)3, 0f, 0f, 0f, 0f, 20f, 20f, 300f, 120f, 0d };

            // Each of these is ignored: sent by a player who is not master, protocol 5, another
            // event code, only ten values, no kind, and a settings message with just one of its
            // three values.
            PhotonServer.Deliver(other, HostNet.EventCode, heli);
            PhotonServer.Deliver(host, HostNet.EventCode, new object[] { 5 }.Concat(heli.Skip(1)).ToArray());
            PhotonServer.Deliver(host, HostNet.EventCode + 1, heli);
            PhotonServer.Deliver(host, HostNet.EventCode, heli.Take(10).ToArray());
            PhotonServer.Deliver(host, HostNet.EventCode, new object[] { 6 });
            PhotonServer.Deliver(host, HostNet.EventCode, new object[] { 6, (byte)1, true });
            Assert.False(HostNet.HostModConfirmed);
            Assert.Null(Find("CP_DropHeli"));

            PhotonServer.Deliver(host, HostNet.EventCode, heli);
            Assert.True(HostNet.HostModConfirmed);
            Assert.NotNull(Find("CP_DropHeli"));
            // Leaving the room clears the confirmation.
            PhotonServer.Leave();
            Assert.False(HostNet.HostModConfirmed);
        }

        [Fact]
        public void OnAMasterSwitchAClientAsksTheNewHostAndANewMasterSendsItsSettings()
        {
            Host.LoadPlugin();
            Player host = PhotonServer.JoinRoom();
            Player other = PhotonServer.PlayerEnters();
            PhotonServer.Deliver(host, HostNet.EventCode, Settings);
            Assert.True(HostNet.HostModConfirmed);

            PhotonServer.Sent.Clear();
            // A master switch clears the confirmation and makes the client ask the new master at
            // once, then again after two seconds.
            PhotonServer.SwitchMaster(other);
            Assert.False(HostNet.HostModConfirmed);
            Assert.Equal(Request, Content(Assert.Single(PhotonServer.Sent)));
            Engine.Run(2.1f);
            Assert.Equal(2, PhotonServer.Sent.Count);

            PhotonServer.Sent.Clear();
            // Becoming master itself counts as confirmed, and its settings go out once within
            // three seconds.
            PhotonServer.SwitchMaster(PhotonNetwork.LocalPlayer);
            Assert.True(HostNet.HostModConfirmed);
            Engine.Run(3f);
            Assert.Equal(Settings, Content(Assert.Single(PhotonServer.Sent)));
        }
    }
}
