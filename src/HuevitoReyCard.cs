/*
 * Defines the egg card and the effect it attaches. The card sets fixed gun stats once, and the
 * effect reskins each shot as a spinning egg and bursts yolk where it hits.
 */
using ModsPlus;
using UnityEngine;
using UnboundLib.Cards;

namespace HuevitoRey
{
    public sealed class HuevitoReyCard : CustomEffectCard<HuevitoReyEffect>
    {
        /// <summary>
        /// The getter is rebuilt on each access, and CreateCardArt's cache keeps the art object
        /// single.
        /// </summary>
        public override CardDetails Details => new CardDetails
        {
            Title = "Huevito rey",
            Description = "Tus disparos son huevos enormes. Si te pega, te manda al lobby de la gallina. Explota en yema!",
            ModName = "Huevito Rey",
            Rarity = CardInfo.Rarity.Rare,
            Theme = CardThemeColor.CardThemeColorType.FirepowerYellow,
            Art = EggArt.CreateCardArt(),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            gun.damage = 999f;
            gun.knockback = 3f;
            gun.projectileSpeed = 0.85f;
            // Prevents the card from being taken more than once.
            cardInfo.allowMultiple = false;
        }
    }

    public sealed class HuevitoReyEffect : CardEffect
    {
        public override void OnShoot(GameObject projectile)
        {
            if (projectile == null) return;
            EggArt.PaintProjectileAsEgg(projectile);

            var rb = projectile.GetComponent<Rigidbody2D>();
            // A random spin of up to 720 degrees per second in either direction.
            if (rb != null) rb.angularVelocity = Random.Range(-720f, 720f);
        }

        public override void OnBulletHit(GameObject projectile, HitInfo hit)
        {
            if (projectile != null) EggArt.SpawnYolkBurst(projectile.transform.position);
        }
    }
}
