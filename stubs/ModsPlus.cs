// Stand-in for the ModsPlus mod: cards described by their details, whose effect goes on the player
// who takes them and hears that player's shots and hits.
using UnboundLib.Cards;
using UnityEngine;

namespace ModsPlus
{
    public abstract class CardEffect : MonoBehaviour
    {
        public virtual void OnShoot(GameObject projectile) { }
        public virtual void OnBulletHit(GameObject projectile, HitInfo hit) { }
    }

    public abstract class CustomEffectCard<T> : CustomCard where T : CardEffect
    {
        public abstract CardDetails Details { get; }

        protected override void Describe(CardInfo cardInfo)
        {
            var details = Details;
            cardInfo.cardName = details.Title;
            cardInfo.cardDescription = details.Description;
            cardInfo.modName = details.ModName;
            cardInfo.rarity = details.Rarity;
            cardInfo.colorTheme = details.Theme;
            cardInfo.cardArt = details.Art;
        }

        public override void OnAddCard(Player player) { player.gameObject.AddComponent<T>(); }

        public sealed class CardDetails
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public string ModName { get; set; }
            public CardInfo.Rarity Rarity { get; set; }
            public CardThemeColor.CardThemeColorType Theme { get; set; }
            public GameObject Art { get; set; }
        }
    }
}
