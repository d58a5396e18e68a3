using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using ModsPlus;
using Photon.Pun;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HuevitoRey.Tests
{
    /// <summary>One game per test process: the example host loads the plug-in in a folder of its own, with seed 2600.</summary>
    public sealed class Game
    {
        public Game()
        {
            Directory.SetCurrentDirectory(NewFolder("[Match]\nDefaultSeed = 2600\n"));
            Players = Program.Load(3);
            Program.Frames(1);
        }

        public List<Player> Players { get; }

        /// <summary>The card's effect on player 3, who takes the card the first time.</summary>
        public CardEffect Effect
        {
            get
            {
                if (Players[2].GetComponent<CardEffect>() == null) CustomCard.Cards[0].GetComponent<CustomCard>().OnAddCard(Players[2]);
                return Players[2].GetComponent<CardEffect>();
            }
        }

        /// <summary>Starts a round and returns its description from the banner "Round N: ...".</summary>
        public static string StartRound()
        {
            GameModeManager.TriggerHook("RoundStart");
            return ManualLogSource.Lines.Last(l => l.Contains("] Round ")).Split(": ", 2)[1];
        }

        public void EndGame()
        {
            foreach (var player in Players) player.data.dead = false;
            GameModeManager.TriggerHook("GameEnd");
        }

        public static void AsHost() { PhotonNetwork.IsConnected = PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false; }

        public static void AsClient()
        {
            PhotonNetwork.IsConnected = PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = false;
        }

        public static void OpenMenu()
        {
            Program.Frames(1);
            if (GUI.Drawn.Contains("[Reglas de la partida (F8)]")) Program.Click("Reglas de la partida (F8)");
        }

        /// <summary>Sets the menu to these modifiers, intensity, maximum and vote mode, applies and closes it.</summary>
        public static void Apply(int intensity, int max, bool vote, params string[] labels)
        {
            OpenMenu();
            foreach (var label in ModifierLabels)
                if (GUI.Drawn.Contains("[x] " + label) != labels.Contains(label)) Program.Click(label);
            Step("Intensidad: ", intensity, 0);
            Step("Maximo de modificaciones: ", max, 1);
            if (GUI.Drawn.Contains("[x] Permitir votacion de reglas entre jugadores") != vote) Program.Click("Permitir votacion de reglas entre jugadores");
            Program.Click("Aplicar y sincronizar");
            Program.Click("Cerrar");
        }

        public static readonly string[] ModifierLabels =
        {
            "Eventos aleatorios", "Ruleta de castigos", "Cazar al campeon", "Rivalidades", "Regla del round",
            "Plataformas moviles", "Objetos destructibles", "Portales inestables", "Arena menguante", "Premios absurdos",
        };

        private static void Step(string prefix, int wanted, int pair)
        {
            for (var shown = Shown(prefix); shown != wanted; shown = Shown(prefix)) Program.Click(shown < wanted ? "+" : "-", pair);
        }

        private static int Shown(string prefix) => int.Parse(GUI.Drawn.First(l => l.StartsWith(prefix)).Substring(prefix.Length).Split(' ')[0]);

        /// <summary>A new game folder, with the plug-in's config file when one is given.</summary>
        public static string NewFolder(string config = null)
        {
            var folder = Path.Combine(Path.GetTempPath(), "huevito-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            if (config != null) File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.ModId + ".cfg"), config);
            return folder;
        }

        /// <summary>Runs the example host in a process of its own, in that game folder, and returns what it printed.</summary>
        public static string RunExample(string folder, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
