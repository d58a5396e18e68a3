// Stand-in for the game's own classes: cards, guns, players and the player list. They hold values only.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plain holders of values with no behaviour: the host sets the player fields and the player list,
/// and the card stubs fill CardInfo.
/// </summary>
public sealed class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }

    public string cardName;
    public string cardDescription;
    public string modName;
    public Rarity rarity;
    public CardThemeColor.CardThemeColorType colorTheme;
    public GameObject cardArt;
    public bool allowMultiple = true;
}

public sealed class CardThemeColor
{
    public enum CardThemeColorType { FirepowerYellow }
}

public sealed class Gun : MonoBehaviour
{
    public float damage = 1f;
    public float knockback = 1f;
    public float projectileSpeed = 1f;
}

public sealed class ApplyCardStats : MonoBehaviour { }
public sealed class CharacterStatModifiers : MonoBehaviour { }
public sealed class Block : MonoBehaviour { }
public sealed class HitInfo { }

public sealed class Player : MonoBehaviour
{
    public int playerID;
    public CharacterData data;
}

public sealed class CharacterData : MonoBehaviour
{
    public bool dead;
}

public sealed class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
}
