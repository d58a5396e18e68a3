/*
 * Checks the one card the plug-in builds and the egg shot it fires, using the Game object shared
 * by the "game" collection. The first test reads the card's name, rarity, theme, gun stats and
 * hidden art. The second fires a shot through Program.Shoot, then calls the effect's OnShoot and
 * OnBulletHit directly to see a foreign bullet repainted and a yolk burst spawned and later
 * removed. The third runs the example twice in a fresh folder: once with a picture beside the
 * plug-in, and once with that file overwritten by text. It checks which sprite the shot gets each
 * time.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using UnboundLib.Cards;
using UnityEngine;
using Xunit;

namespace HuevitoRey.Tests
{
    [Collection("game")]
    public sealed class CardTests
    {
        private readonly Game game;
        public CardTests(Game game) { this.game = game; }

        [Fact]
        public void BuiltCardHasItsDetailsAndStats()
        {
            // Assert.Single also proves that exactly one card was registered in the shared run.
            var card = Assert.Single(CustomCard.Cards);
            var gun = card.GetComponent<Gun>();
            Assert.Equal(("Huevito rey", "Huevito Rey", CardInfo.Rarity.Rare, CardThemeColor.CardThemeColorType.FirepowerYellow), (card.cardName, card.modName, card.rarity, card.colorTheme));
            Assert.StartsWith("Tus disparos son huevos enormes.", card.cardDescription);
            // Damage 999, knockback 3 and speed 0.85, and the card cannot be taken twice.
            Assert.Equal((999f, 3f, 0.85f, false), (gun.damage, gun.knockback, gun.projectileSpeed, card.allowMultiple));
            Assert.Equal("HuevitoReyCardArt", card.cardArt.name);
            Assert.False(card.cardArt.activeSelf);
            // The art keeps z at 1, while the shot below scales all three axes by 1.35.
            Assert.Equal(new Vector3(1.35f, 1.35f, 1f), card.cardArt.transform.localScale);
            Assert.Equal("HuevitoRey_EggSprite", card.cardArt.GetComponent<SpriteRenderer>().sprite.name);
        }

        [Fact]
        public void ShotIsAPaintedSpinningEggThatBurstsIntoYolk()
        {
            var effect = Assert.IsType<HuevitoReyEffect>(game.Effect);

            var egg = Program.Shoot(effect);
            var sprite = egg.GetComponent<SpriteRenderer>().sprite;
            Assert.Equal(("HuevitoRey_EggSprite", 32f, 40f, 32f), (sprite.name, sprite.rect.width, sprite.rect.height, sprite.pixelsPerUnit));
            Assert.Equal(new Vector3(1.35f, 1.35f, 1.35f), egg.transform.localScale);
            // Spin is expected to be random within ±720, so only the range is checked.
            Assert.InRange(egg.GetComponent<Rigidbody2D>().angularVelocity, -720f, 720f);

            var plain = new GameObject("Plain bullet");
            plain.AddComponent<SpriteRenderer>().color = new Color(0f, 0f, 0f, 1f);
            // OnShoot on a bullet not made by Shoot must turn its black tint white and give it the
            // very same sprite instance, which Assert.Same checks by reference.
            effect.OnShoot(plain);
            Assert.Equal(Color.white, plain.GetComponent<SpriteRenderer>().color);
            Assert.Same(sprite, plain.GetComponent<SpriteRenderer>().sprite);

            egg.transform.position = new Vector3(4f, 2f, 0f);
            effect.OnBulletHit(egg, new HitInfo());
            // The name and x = 4 pick the yolk from this hit, since the shared scene may still
            // hold bursts from other tests.
            var yolk = GameObject.FindObjectsOfType<ParticleSystem>().Single(p => p.gameObject.name == "HuevitoRey_Yema" && p.transform.position.x == 4f);
            Assert.Equal(18, yolk.particleCount);
            Assert.Equal(new Color(1f, 0.72f, 0.05f, 1f), yolk.main.startColor);
            Program.Frames(12);
            // Relies on Unity-style equality, where a destroyed object compares equal to null.
            Assert.True(yolk == null, "the yolk is gone 1.1 s later");
        }

        [Fact]
        public void ThePictureBesideThePluginIsTheEggEvenBeforeAnyRound()
        {
            var folder = Game.NewFolder();
            var picture = Path.Combine(folder, "BepInEx", "plugins", "HuevitoRey", "huevito-rey.png");
            Directory.CreateDirectory(Path.GetDirectoryName(picture));
            // The picture is written before the first run, so it must be found even before any
            // round.
            File.WriteAllBytes(picture, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAUAAAADCAYAAABbNsX4AAAAEklEQVR42mP4f4LhPzpmIFoQACTZKZvxrW0MAAAAAElFTkSuQmCC"));
            var firstShot = Game.RunExample(folder).Split('\n').First(l => l.StartsWith("Disparo"));
            // The first shot line must name the attached sprite, with the size and pixels per unit
            // the test expects for this file.
            Assert.StartsWith("Disparo: escala (1.35, 1.35, 1.35), sprite HuevitoRey_AttachedSprite 5x3 a 256 px/u", firstShot);

            // Overwriting the file with text leaves nothing loadable, so the built-in 32x40 egg
            // sprite at 32 px/u is expected instead.
            File.WriteAllText(picture, "not a picture");
            Assert.Contains("sprite HuevitoRey_EggSprite 32x40 a 32 px/u", Game.RunExample(folder));
        }
    }
}
