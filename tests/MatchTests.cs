/*
 * Checks the round modifications through the match hooks. Each test applies rules with Game.Apply,
 * starts rounds with Game.StartRound, whose returned text describes what was drawn, and fires
 * PointEnd and RoundEnd through GameModeManager.TriggerHook. Effects are read back from Physics2D
 * gravity, player scale and body colour, the scale of a shot, and the lines ManualLogSource
 * collects. Most tests call EndGame first, because EndGame restarts the round count and the drawn
 * sequence and the Game object is shared across the "game" collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Example;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

namespace HuevitoRey.Tests
{
    [Collection("game")]
    public sealed class MatchTests
    {
        /// <summary>
        /// The gravity every round must return to.
        /// </summary>
        private static readonly Vector2 BaseGravity = new Vector2(0f, -9.81f);
        private readonly Game game;
        public MatchTests(Game game) { this.game = game; }

        private static string LastLog => ManualLogSource.Lines.Last();
        /// <summary>
        /// The first SpriteRenderer under the player, hidden ones included, is taken as the body.
        /// </summary>
        private static Color BodyColor(Player player) => player.gameObject.GetComponentsInChildren<SpriteRenderer>(true)[0].color;

        [Fact]
        public void GameStartWithoutRulesOpensTheMenu()
        {
            var output = Game.RunExample(Game.NewFolder());
            // Cuts the output from the menu's prompt to the next dashed line, so the asserts look
            // only at the menu screen drawn at game start.
            var screen = output.Substring(output.IndexOf("] Elige las modificaciones con F8 antes de seguir."));
            screen = screen.Substring(0, screen.IndexOf("----------------"));
            Assert.Contains("== Huevito Rey — reglas de la partida ==", screen);
            Assert.Contains("| Elige las modificaciones con F8 antes de seguir. |", screen);
        }

        [Fact]
        public void EventsAndRulesChangeTheRoundAndRoundEndUndoesThem()
        {
            var gravity = new Dictionary<string, float> { ["low_gravity"] = 0.45f, ["moon_jump"] = 0.18f, ["heavy_gravity"] = 1.75f };
            var scale = new Dictionary<string, float> { ["giant_players"] = 1.35f, ["tiny_players"] = 0.72f, ["tiny_heroes"] = 0.78f, ["giant_heroes"] = 1.25f };
            var eggs = new Dictionary<string, float> { ["egg_storm"] = 1.8f, ["no_egg_escape"] = 1.5f };
            Game.Apply(1, 4, false, "Eventos aleatorios", "Regla del round");
            game.EndGame();
            var seen = new HashSet<string>();
            for (var round = 1; round <= 12; round++)
            {
                // Here StartRound returns the event id and the rule id, separated by a space.
                var ids = Game.StartRound().Split(' ');
                var (randomEvent, rule) = (ids[0], ids[1]);
                seen.UnionWith(ids);
                // Gravity and egg size take a single factor: the rule's if the table has it, else
                // the event's, else 1. For example, event low_gravity with rule heavy_gravity
                // gives 1.75, not 0.45 × 1.75.
                float Replaced(Dictionary<string, float> factors) => factors.TryGetValue(rule, out var f) || factors.TryGetValue(randomEvent, out f) ? f : 1f;
                // Player scale multiplies both instead: event giant_players with rule tiny_heroes
                // gives 1.35 × 0.78 = 1.053.
                var playerScale = scale.GetValueOrDefault(randomEvent, 1f) * scale.GetValueOrDefault(rule, 1f);
                Assert.Equal(BaseGravity * Replaced(gravity), Physics2D.gravity);
                Assert.All(game.Players, p => Assert.Equal(playerScale, p.transform.localScale.x, 4));
                // A shot is 1.35 before the egg factor, so egg_storm gives 2.43.
                Assert.Equal(1.35f * Replaced(eggs), Program.Shoot(game.Effect).transform.localScale.x, 4);

                // RoundEnd must undo gravity, player scale and shot size.
                GameModeManager.TriggerHook("RoundEnd");
                Assert.Equal(BaseGravity, Physics2D.gravity);
                Assert.All(game.Players, p => Assert.Equal(Vector3.one, p.transform.localScale));
                Assert.Equal(1.35f, Program.Shoot(game.Effect).transform.localScale.x, 4);
            }
            // With this config's seed, twelve rounds are expected to show nine distinct ids across
            // events and rules.
            Assert.Equal(9, seen.Count);
        }

        [Fact]
        public void ChampionRivalsAndPunishmentMarkTheirPlayers()
        {
            Game.Apply(1, 4, false, "Ruleta de castigos", "Cazar al campeon", "Rivalidades");
            game.EndGame();
            var first = Game.StartRound();
            CheckMarks(first);
            // Players 1 and 3 die, so PointEnd gives the point to player 2 (index 1), who is then
            // expected as the next round's champion.
            game.Players[0].data.dead = game.Players[2].data.dead = true;
            GameModeManager.TriggerHook("PointEnd");
            GameModeManager.TriggerHook("RoundEnd");
            // RoundEnd clears every tint back to white.
            Assert.All(game.Players, p => Assert.Equal(Color.white, BodyColor(p)));

            var second = Game.StartRound();
            Assert.DoesNotContain("campeon", first);
            Assert.StartsWith("campeon 2 ", second);
            CheckMarks(second);
            game.EndGame();
        }

        /// <summary>Gold and x1.12 for the champion, purple and cyan for the rivals, red and x0.78 for the punished.</summary>
        private void CheckMarks(string description)
        {
            // Player numbers in the description start at 1, so the 0 that After returns for a
            // missing word matches no player. The second rival's number sits three words after
            // "rivalidad".
            var words = description.Split(' ');
            int After(string word, int skip = 1) => Array.IndexOf(words, word) is var at && at >= 0 ? int.Parse(words[at + skip]) : 0;
            var (champion, rivalA, rivalB, punished) = (After("campeon"), After("rivalidad"), After("rivalidad", 3), After("para"));
            Assert.NotEqual(rivalA, rivalB);
            foreach (var player in game.Players)
            {
                // Marks are blended in the order champion, rivals, punished, each moving 70% from
                // the current colour toward its tint, and sizes multiply. A champion alone becomes
                // (1, 0.874, 0.384) at size 1.12; a champion who is also punished ends at 1.12 ×
                // 0.78 = 0.8736.
                var (color, size, number) = (Color.white, 1f, player.playerID + 1);
                if (number == champion) (color, size) = (Color.Lerp(color, new Color(1f, 0.82f, 0.12f, 1f), 0.7f), size * 1.12f);
                if (number == rivalA) color = Color.Lerp(color, new Color(0.85f, 0.2f, 1f, 1f), 0.7f);
                if (number == rivalB) color = Color.Lerp(color, new Color(0.15f, 0.9f, 1f, 1f), 0.7f);
                if (number == punished) (color, size) = (Color.Lerp(color, new Color(1f, 0.3f, 0.3f, 1f), 0.7f), size * 0.78f);
                // Colours are compared exactly, so the blends must happen in this same order.
                Assert.Equal(color, BodyColor(player));
                Assert.Equal(size, player.transform.localScale.x, 4);
            }
        }

        [Fact]
        public void APointGoesToALoneSurvivorOnceARoundAndGameEndStartsAfresh()
        {
            Game.Apply(1, 4, false, "Premios absurdos");
            game.EndGame();
            Game.StartRound();
            GameModeManager.TriggerHook("RoundEnd");
            // With no point scored in the round, the award goes to everyone.
            Assert.EndsWith("] Premio absurdo: todos ganaron moralmente.", LastLog);

            // With only this modification, the second round draws nothing special.
            Assert.Equal("sin modificador especial", Game.StartRound());
            var logged = ManualLogSource.Lines.Count;
            // PointEnd with everyone alive logs nothing.
            GameModeManager.TriggerHook("PointEnd");
            Assert.Equal(logged, ManualLogSource.Lines.Count);
            game.Players[1].data.dead = game.Players[2].data.dead = true;
            // Now only player 1 is alive and gets the point; the next PointEnd in the same round
            // adds no line.
            GameModeManager.TriggerHook("PointEnd");
            Assert.EndsWith("] Punto para jugador 1. Lleva 1 victoria(s).", LastLog);
            GameModeManager.TriggerHook("PointEnd");
            Assert.Equal(logged + 1, ManualLogSource.Lines.Count);
            GameModeManager.TriggerHook("RoundEnd");
            // RoundEnd's trophy names the player who holds the point.
            Assert.EndsWith("] Trofeo al ultimo que miro la pantalla: jugador 1.", LastLog);

            game.EndGame();
            // After EndGame the round count starts at 1 again and the point is gone, so the award
            // goes back to everyone.
            Game.StartRound();
            Assert.EndsWith("] Round 1: sin modificador especial", ManualLogSource.Lines.Last(l => l.Contains("] Round ")));
            GameModeManager.TriggerHook("RoundEnd");
            Assert.EndsWith("] Premio absurdo: todos ganaron moralmente.", LastLog);
        }

        [Fact]
        public void TheSameConfigGivesTheSameRounds()
        {
            // Intensity 3, up to 10 modifications, with four of them ticked.
            Game.Apply(3, 10, false, "Eventos aleatorios", "Ruleta de castigos", "Rivalidades", "Regla del round");
            game.EndGame();
            var rounds = new[] { Game.StartRound(), Game.StartRound(), Game.StartRound() };
            game.EndGame();
            // After EndGame the same three descriptions must come back.
            Assert.Equal(rounds, new[] { Game.StartRound(), Game.StartRound(), Game.StartRound() });
            game.EndGame();
        }

        [Fact]
        public void VotesPickTheNextRuleWithATieGoingToTheRuleListedFirst()
        {
            // Voting on, with only the rule modification.
            Game.Apply(1, 4, true, "Regla del round");
            game.EndGame();
            Game.OpenMenu();
            Assert.Contains("[Huevitos]", GUI.Drawn);
            // The local vote goes to the Gigantes button's rule and player 7's vote goes to
            // heavy_gravity. With one vote each, heavy_gravity is expected, as the rule listed
            // first.
            Program.Click("Gigantes");
            NetworkingManager.Deliver("HuevitoRey_Vote", 7, "heavy_gravity");
            Assert.Equal("heavy_gravity", Game.StartRound());

            // Player 8's vote then decides the following round.
            NetworkingManager.Deliver("HuevitoRey_Vote", 8, "no_egg_escape");
            Assert.Equal("no_egg_escape", Game.StartRound());
            Program.Click("Cerrar");
            game.EndGame();
        }
    }
}
