// The host's part: loads the plug-in as the mod loader does (an object holding the Plugin component,
// then frames) in the game's folder, the working directory, and plays a short match on the stand-ins.
// An argument naming a key (F9) is the key pressed to open the rules; -huevito-self-test is the
// plug-in's own.
using System;
using System.Collections.Generic;
using System.Linq;
using HuevitoRey;
using ModsPlus;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var key = args.Length > 0 && Enum.TryParse(args[0], out KeyCode named) ? named : KeyCode.F8;
            var players = Load(2);
            Frames(1);
            CustomCard.Cards[0].GetComponent<CustomCard>().OnAddCard(players[0]);
            var effect = players[0].GetComponent<CardEffect>();
            Shoot(effect);
            Input.Press(key);
            Show();
            Click("Cerrar");
            GameModeManager.TriggerHook("GameStart");
            Show();
            foreach (var rule in new[] { "Eventos aleatorios", "Cazar al campeon", "Plataformas moviles", "Premios absurdos" }) Click(rule);
            Click("Aplicar y sincronizar");
            Show();
            Click("Cerrar");
            GameModeManager.TriggerHook("RoundStart");
            Frames(30);
            effect.OnBulletHit(Shoot(effect), new HitInfo());
            Console.WriteLine("Yema: " + GameObject.FindObjectsOfType<ParticleSystem>().Sum(p => p.particleCount) + " particulas");
            players[1].data.dead = true;
            GameModeManager.TriggerHook("PointEnd");
            GameModeManager.TriggerHook("RoundEnd");
            Show();
            GameModeManager.TriggerHook("GameEnd");
            Frames(20);
            Console.WriteLine("Yema tras 2 s: " + GameObject.FindObjectsOfType<ParticleSystem>().Length + " objetos");
        }

        /// <summary>The game's players and main camera, then the plug-in as the loader adds it.</summary>
        public static List<Player> Load(int count)
        {
            new GameObject("Main Camera").AddComponent<Camera>().orthographicSize = 8f;
            PlayerManager.instance = new GameObject("PlayerManager").AddComponent<PlayerManager>();
            for (var i = 0; i < count; i++)
            {
                var player = new GameObject("Player " + (i + 1)).AddComponent<Player>();
                player.playerID = i;
                player.data = player.gameObject.AddComponent<CharacterData>();
                player.transform.position = new Vector3(i * 2f - 1f, 0f, 0f);
                var body = new GameObject("Body");
                body.transform.SetParent(player.transform);
                body.AddComponent<SpriteRenderer>();
                PlayerManager.instance.players.Add(player);
            }
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return PlayerManager.instance.players;
        }

        /// <summary>A bullet as the game's gun fires it, a sprite and a rigid body, handed to the player's card effect.</summary>
        public static GameObject Shoot(CardEffect effect)
        {
            var bullet = new GameObject("Bullet");
            bullet.AddComponent<SpriteRenderer>();
            bullet.AddComponent<Rigidbody2D>();
            effect.OnShoot(bullet);
            var sprite = bullet.GetComponent<SpriteRenderer>().sprite;
            Console.WriteLine("Disparo: escala " + bullet.transform.localScale + ", sprite " + sprite.name + " " + sprite.rect.width + "x" + sprite.rect.height + " a " + sprite.pixelsPerUnit + " px/u, giro " + bullet.GetComponent<Rigidbody2D>().angularVelocity.ToString("0"));
            return bullet;
        }

        public static void Frames(int count, float seconds = 0.1f)
        {
            for (var i = 0; i < count; i++) Engine.Frame(seconds);
        }

        /// <summary>Clicks a control by its text: the click lands in the next frame, and the one after shows what it did.</summary>
        public static void Click(string text, int nth = 0)
        {
            GUI.Click(text, nth);
            Frames(2);
        }

        public static void Show()
        {
            Frames(1);
            Console.WriteLine("--- pantalla ---");
            foreach (var line in GUI.Drawn) Console.WriteLine(line);
            Console.WriteLine("----------------");
        }
    }
}
