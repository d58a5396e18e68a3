/*
 * Checks what the host sends and how a client takes it up, through NetworkingManager, whose Sent
 * list records outgoing events and whose Deliver feeds incoming ones. A snapshot holds five config
 * values, the eight values of a round message, and three more: the award text, the win counts and
 * a flag. The tests play host with the Photon flags set, then switch to client with Game.AsClient
 * and deliver host data. They check banners, tints, scale and the menu state. Each finally block
 * returns to host and ends the game for the shared collection.
 */
using System.Linq;
using BepInEx.Logging;
using Example;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

namespace HuevitoRey.Tests
{
    [Collection("game")]
    public sealed class NetworkTests
    {
        private readonly Game game;
        public NetworkTests(Game game) { this.game = game; }

        /// <summary>
        /// Marks this side as connected, in a room and master client, so the plug-in sends as host.
        /// </summary>
        private static void AsRoomHost() { PhotonNetwork.IsConnected = PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true; }
        private static object[] LastSent(string name) => NetworkingManager.Sent.Last(e => e.name == name).data;
        private static int CountSent(string name) => NetworkingManager.Sent.Count(e => e.name == name);
        private static string LastRoundBanner => ManualLogSource.Lines.Last(l => l.Contains("] Round "));

        [Fact]
        public void TheHostSendsItsStateAndAClientTakesItUp()
        {
            AsRoomHost();
            try
            {
                Game.Apply(2, 4, false, "Eventos aleatorios", "Rivalidades", "Premios absurdos");
                // The first 13 values after Apply are seed 2600, the ids joined by '|', intensity
                // 2, maximum 4 and no voting. Then come round 0 with no event or rule and five -1
                // slots.
                Assert.Equal(new object[] { 2600, "random_events|rivalries|absurd_awards", 2, 4, false, 0, "none", "none", -1, -1, -1, -1, -1 }, LastSent("HuevitoRey_Snapshot").Take(13));
                var description = Game.StartRound();
                var round = LastSent("HuevitoRey_Round");
                game.Players[1].data.dead = game.Players[2].data.dead = true;
                GameModeManager.TriggerHook("PointEnd");
                GameModeManager.TriggerHook("RoundEnd");
                var snapshot = LastSent("HuevitoRey_Snapshot");
                // The round message matches snapshot values 5 to 12.
                Assert.Equal(round, snapshot.Skip(5).Take(8));
                // After player index 0 alone survives, the tail holds its award text, "0:1" for
                // the wins and false for the flag.
                Assert.Equal(new object[] { "Medalla al campeon sospechoso: jugador 1.", "0:1", false }, snapshot.Skip(13));
                var sent = CountSent("HuevitoRey_Snapshot");
                // 51 frames are expected to span the 5 s between snapshots.
                Program.Frames(51);
                Assert.True(CountSent("HuevitoRey_Snapshot") > sent, "a snapshot every 5 s");
                sent = CountSent("HuevitoRey_Snapshot");
                NetworkingManager.Deliver("HuevitoRey_RequestSnapshot");
                // A request gets exactly one extra snapshot.
                Assert.Equal(sent + 1, CountSent("HuevitoRey_Snapshot"));

                game.EndGame();
                // The client's own, different rules are expected to be replaced by the snapshot.
                Game.Apply(1, 4, false, "Ruleta de castigos");
                Game.AsClient();
                var active = snapshot.ToArray();
                // Setting value 15 to true makes the client apply the snapshot's round: the banner
                // shows round 1, and the rival named by element 4 of the round message is tinted.
                active[15] = true;
                NetworkingManager.Deliver("HuevitoRey_Snapshot", active);
                Assert.EndsWith("] Round 1: " + description, LastRoundBanner);
                var rival = game.Players[(int)round[4]].gameObject.GetComponentsInChildren<SpriteRenderer>(true)[0];
                Assert.NotEqual(Color.white, rival.color);
                // The same snapshot with the flag off clears the tint.
                NetworkingManager.Deliver("HuevitoRey_Snapshot", snapshot);
                Assert.Equal(Color.white, rival.color);
                Game.OpenMenu();
                // The menu shows the snapshot's three modifications, seed and round, not the
                // client's one.
                Assert.Contains("Estado: 3 modificaciones | semilla 2600 | round 1", GUI.Drawn);
                Program.Click("Cerrar");
                GameModeManager.TriggerHook("RoundEnd");
                // RoundEnd on the client logs the award carried in the snapshot.
                Assert.EndsWith("] Medalla al campeon sospechoso: jugador 1.", ManualLogSource.Lines.Last());
            }
            finally
            {
                Game.AsHost();
                game.EndGame();
            }
        }

        [Fact]
        public void AClientAppliesEachOfTheHostsRoundsOnce()
        {
            Game.AsClient();
            try
            {
                game.EndGame();
                // Round 1 with giant_players as the event, and a config with one modification,
                // intensity 1, maximum 4 and no voting.
                var round = new object[] { 1, "giant_players", "none", -1, -1, -1, -1, -1 };
                var config = new object[] { 2600, "random_events", 1, 4, false };
                NetworkingManager.Deliver("HuevitoRey_Config", config);
                GameModeManager.TriggerHook("RoundStart");
                NetworkingManager.Deliver("HuevitoRey_Round", round);
                Program.Frames(1);
                // The snapshot repeats round 1 with the flag on. The scale must stay 1.35, not
                // 1.35 × 1.35, so the round is applied only once.
                NetworkingManager.Deliver("HuevitoRey_Snapshot", config.Concat(round).Concat(new object[] { "", "", true }).ToArray());
                Assert.All(game.Players, p => Assert.Equal(1.35f, p.transform.localScale.x, 4));
                GameModeManager.TriggerHook("RoundEnd");
                Assert.All(game.Players, p => Assert.Equal(Vector3.one, p.transform.localScale));
                // A new round start with no new round message must not apply round 1 again.
                GameModeManager.TriggerHook("RoundStart");
                Program.Frames(1);
                Assert.All(game.Players, p => Assert.Equal(Vector3.one, p.transform.localScale));
                // Round 2 arrives and is applied, giving a scale of 0.72.
                NetworkingManager.Deliver("HuevitoRey_Round", 2, "tiny_players", "none", -1, -1, -1, -1, -1);
                Program.Frames(1);
                Assert.All(game.Players, p => Assert.Equal(0.72f, p.transform.localScale.x, 4));
            }
            finally
            {
                Game.AsHost();
                game.EndGame();
            }
        }

        [Fact]
        public void AClientWithoutTheHostsRoundBuildsTheSameOneAndSendsItsVote()
        {
            AsRoomHost();
            Game.Apply(3, 4, true, "Eventos aleatorios", "Ruleta de castigos", "Rivalidades", "Regla del round");
            // The first five snapshot values are the config the client receives later.
            var config = LastSent("HuevitoRey_Snapshot").Take(5).ToArray();
            var hostRound = Game.StartRound();
            game.EndGame();
            Game.AsClient();
            // The client's actor number 4 is expected as the voter id.
            PhotonNetwork.LocalPlayer = new Photon.Realtime.Player(4);
            try
            {
                // The round message has only two values and the snapshot has none; the banner
                // below still shows the host's round, so neither decided it.
                NetworkingManager.Deliver("HuevitoRey_Config", config);
                NetworkingManager.Deliver("HuevitoRey_Round", 1, "giant_players");
                NetworkingManager.Deliver("HuevitoRey_Snapshot");
                var (requests, banners) = (CountSent("HuevitoRey_RequestSnapshot"), ManualLogSource.Lines.Count(l => l.Contains("] Round ")));
                GameModeManager.TriggerHook("RoundStart");
                // There is no banner within 19 frames of RoundStart; by frame 21 the client has
                // built the host's round on its own from the same config.
                Program.Frames(19);
                Assert.Equal(banners, ManualLogSource.Lines.Count(l => l.Contains("] Round ")));
                Program.Frames(2);
                Assert.EndsWith("] Round 1: " + hostRound, LastRoundBanner);
                Program.Frames(30);
                // Still without a full snapshot, the client has asked for one again within 30
                // frames.
                Assert.True(CountSent("HuevitoRey_RequestSnapshot") > requests);

                Game.OpenMenu();
                Program.Click("Huevitos");
                Program.Click("Cerrar");
                // A click on Huevitos sends a vote from actor 4 for no_egg_escape.
                Assert.Equal(new object[] { 4, "no_egg_escape" }, LastSent("HuevitoRey_Vote"));

                NetworkingManager.Deliver("HuevitoRey_Config", 2600, "rule_vote");
                // A config holding only a seed and one id is taken as zero modifications.
                Assert.EndsWith("] Reglas recibidas: 0 modificaciones.", ManualLogSource.Lines.Last());
            }
            finally
            {
                // Clears the actor, so later tests do not vote as 4.
                PhotonNetwork.LocalPlayer = null;
                Game.AsHost();
                game.EndGame();
            }
        }
    }
}
