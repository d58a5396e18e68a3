/*
 * Checks the arena kit that the map modifications spawn under a root named HuevitoCompatibleArena
 * when auto spawn is on. Each test applies modifications with Game.Apply, starts a round, finds
 * the kit's pieces with Anchor and runs frames with Program.Frames. It then ends the round or the
 * game and checks that the changes are undone. The tests share one scene through the "game"
 * collection, so each one ends the game and resets any camera or player it moved.
 */
using System.Linq;
using Example;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

namespace HuevitoRey.Tests
{
    [Collection("game")]
    public sealed class MapTests
    {
        private readonly Game game;
        public MapTests(Game game) { this.game = game; }

        /// <summary>
        /// Searches children including inactive ones, since a hidden breakable would otherwise not
        /// be found; Single fails if the kit is missing or doubled.
        /// </summary>
        private static GameObject Anchor(string name) =>
            GameObject.FindObjectsOfType<GameObject>().Single(o => o.name == "HuevitoCompatibleArena").GetComponentsInChildren<Transform>(true).Single(t => t.gameObject.name == name).gameObject;

        /// <summary>
        /// Compares x and y to three decimals and ignores z.
        /// </summary>
        private static void Near(float x, float y, Vector3 actual)
        {
            Assert.Equal(x, actual.x, 3);
            Assert.Equal(y, actual.y, 3);
        }

        [Fact]
        public void TheKitIsPlacedFromTheCameraAndGoesAtGameEnd()
        {
            // Ends any game left by another test, so the kit is spawned fresh for this round.
            game.EndGame();
            Camera.main.transform.position = new Vector3(2f, 1f, -10f);
            Camera.main.orthographicSize = 8f;
            // Intensity 1, up to 4 modifications, no voting.
            Game.Apply(1, 4, false, "Plataformas moviles", "Objetos destructibles", "Portales inestables");
            Game.StartRound();
            // Moving the camera away before reading shows that the pieces keep the positions taken
            // at round start.
            Camera.main.transform.position = Vector3.zero;
            // With the camera at (2, 1) and size 8, the platform is expected 4.64 below it, the
            // breakable 2.8 above it and the portals 10.8 to each side.
            Near(2f, 1f - 4.64f, Anchor("HuevitoPlatform_Compat").transform.position);
            Near(2f, 1f + 2.8f, Anchor("HuevitoBreakable_Compat").transform.position);
            Near(2f - 10.8f, 1f, Anchor("HuevitoPortal_A_Compat").transform.position);
            Near(2f + 10.8f, 1f, Anchor("HuevitoPortal_B_Compat").transform.position);

            game.EndGame();
            // Ending the game must destroy the whole kit root.
            Assert.DoesNotContain(GameObject.FindObjectsOfType<GameObject>(), o => o.name == "HuevitoCompatibleArena");
        }

        [Fact]
        public void WithoutAutoSpawnThereIsNoKit()
        {
            // A config that turns off AutoSpawnCompatibleAnchors leaves the map without anchors,
            // so the platform modification only logs that they are missing.
            var output = Game.RunExample(Game.NewFolder("[Map]\nAutoSpawnCompatibleAnchors = false\n"));
            Assert.Contains("] Plataformas moviles: este mapa no tiene anclas HuevitoPlatform.", output);
            Assert.DoesNotContain("Kit de arena", output);
        }

        [Fact]
        public void PlatformsMoveAroundTheirOriginDuringTheRound()
        {
            Game.Apply(1, 4, false, "Plataformas moviles");
            Game.StartRound();
            var platform = Anchor("HuevitoPlatform_Compat");
            var origin = platform.transform.position;
            // On each of 40 frames the platform must stay within 1.4 across and 0.45 up or down of
            // where it started.
            for (var frame = 0; frame < 40; frame++)
            {
                Program.Frames(1);
                Assert.InRange(platform.transform.position.x - origin.x, -1.4f, 1.4f);
                Assert.InRange(platform.transform.position.y - origin.y, -0.45f, 0.45f);
            }
            Assert.NotEqual(origin, platform.transform.position);
            GameModeManager.TriggerHook("RoundEnd");
            // RoundEnd puts the platform back exactly on its origin.
            Assert.Equal(origin, platform.transform.position);
            game.EndGame();
        }

        [Fact]
        public void TheDrawnBreakableIsHiddenATouchedOneBreaksAndRoundEndBringsThemBack()
        {
            Game.Apply(1, 4, false, "Objetos destructibles");
            Game.StartRound();
            var breakable = Anchor("HuevitoBreakable_Compat");
            // The breakable picked at round start begins hidden, and RoundEnd shows it again.
            Assert.False(breakable.activeSelf);
            GameModeManager.TriggerHook("RoundEnd");
            Assert.True(breakable.activeSelf);

            // A collision message hides it, and the next round end restores it even after a new
            // start.
            breakable.SendMessage("OnCollisionEnter2D", new Collision2D());
            Assert.False(breakable.activeSelf);
            Game.StartRound();
            GameModeManager.TriggerHook("RoundEnd");
            Assert.True(breakable.activeSelf);
            game.EndGame();
        }

        [Fact]
        public void PortalsSendAPlayerAcrossAndNotBackForAWhile()
        {
            Game.Apply(1, 4, false, "Portales inestables");
            Game.StartRound();
            var (a, b, player) = (Anchor("HuevitoPortal_A_Compat").transform.position, Anchor("HuevitoPortal_B_Compat").transform.position, game.Players[0]);
            // A spot 0.3 right of and 0.8 below portal A counts as inside it.
            player.transform.position = a + new Vector3(0.3f, -0.8f, 0f);
            Program.Frames(1);
            // After one frame the player stands 0.6 above portal B and is still there 10 frames
            // later, though it touches B. By frame 14 it has gone back to 0.6 above A, so the wait
            // ends between frames 11 and 14.
            Near(b.x, b.y + 0.6f, player.transform.position);
            Program.Frames(10);
            Near(b.x, b.y + 0.6f, player.transform.position);
            Program.Frames(3);
            Near(a.x, a.y + 0.6f, player.transform.position);

            // Reset, so later tests start the player at the origin.
            player.transform.position = Vector3.zero;
            game.EndGame();
        }

        [Fact]
        public void TheArenaShrinksOverTheRoundToItsFloorAndComesBack()
        {
            Game.Apply(1, 4, false, "Arena menguante");
            // Two camera sizes with their expected floors: 8 shrinks to 4.96 and 4 shrinks to 2.6.
            foreach (var (size, smallest) in new[] { (8f, 4.96f), (4f, 2.6f) })
            {
                Camera.main.orthographicSize = size;
                Game.StartRound();
                Program.Frames(160);
                // After 160 frames the size is near halfway, which for size 8 is (8 + 4.96) / 2 =
                // 6.48 to one decimal; by frame 360 it sits on the floor.
                Assert.Equal((size + smallest) / 2f, Camera.main.orthographicSize, 1);
                Program.Frames(200);
                Assert.Equal(smallest, Camera.main.orthographicSize, 3);
                GameModeManager.TriggerHook("RoundEnd");
                // RoundEnd restores the exact size the round started from.
                Assert.Equal(size, Camera.main.orthographicSize);
            }
            Camera.main.orthographicSize = 8f;
            game.EndGame();
        }
    }
}
