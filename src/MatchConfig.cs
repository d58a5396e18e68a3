/*
 * Holds match settings received over the network along with the fixed list of modifier ids.
 * FromNetwork reads five consecutive values from a payload and clamps the numeric ones. Active ids
 * travel as one '|'-joined string that EncodeActive produces and FromNetwork splits back.
 */
using System;
using System.Linq;

namespace HuevitoRey
{
    internal sealed class MatchConfig
    {
        public const int Protocol = 1;
        public int Seed;
        public bool VoteMode;
        public int Intensity = 1;
        public int MaxActive = 4;
        public string[] Active = new string[0];

        /// <summary>
        /// Matching ignores case, and ids in Active are not checked against All.
        /// </summary>
        public bool Has(string id) => ModifierCatalog.Contains(Active, id);
        public string EncodeActive() => Active == null ? string.Empty : string.Join("|", Active);

        /// <summary>
        /// Needs items at startIndex through startIndex+4; a shorter or null array yields the
        /// defaults.
        /// </summary>
        public static MatchConfig FromNetwork(object[] data, int startIndex)
        {
            var config = new MatchConfig();
            if (data == null || data.Length <= startIndex + 4) return config;

            config.Seed = Convert.ToInt32(data[startIndex]);
            var rawActive = Convert.ToString(data[startIndex + 1]);
            // RemoveEmptyEntries turns "a||b" into two ids, and an empty string gives no ids.
            config.Active = string.IsNullOrEmpty(rawActive) ? new string[0] : rawActive.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            config.Intensity = Clamp(Convert.ToInt32(data[startIndex + 2]), 1, 3);
            // The upper bound is the catalog size, 10, so a sent 25 becomes 10 and a 0 becomes 1.
            config.MaxActive = Clamp(Convert.ToInt32(data[startIndex + 3]), 1, ModifierCatalog.All.Length);
            config.VoteMode = Convert.ToBoolean(data[startIndex + 4]);
            return config;
        }

        private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    internal static class ModifierCatalog
    {
        public const string RandomEvents = "random_events";
        public const string PunishmentRoulette = "punishment_roulette";
        public const string ChampionTarget = "champion_target";
        public const string Rivalries = "rivalries";
        public const string RuleVote = "rule_vote";
        public const string MovingPlatforms = "moving_platforms";
        public const string DestructibleObjects = "destructible_objects";
        public const string UnstablePortals = "unstable_portals";
        public const string ShrinkingArena = "shrinking_arena";
        public const string AbsurdAwards = "absurd_awards";

        public static readonly string[] All =
        {
            RandomEvents, PunishmentRoulette, ChampionTarget, Rivalries, RuleVote,
            MovingPlatforms, DestructibleObjects, UnstablePortals, ShrinkingArena, AbsurdAwards,
        };

        /// <summary>
        /// Gives the display text for an id; unknown ids come back unchanged.
        /// </summary>
        public static string Label(string id)
        {
            switch (id)
            {
                case RandomEvents: return "Eventos aleatorios";
                case PunishmentRoulette: return "Ruleta de castigos";
                case ChampionTarget: return "Cazar al campeon";
                case Rivalries: return "Rivalidades";
                case RuleVote: return "Regla del round";
                case MovingPlatforms: return "Plataformas moviles";
                case DestructibleObjects: return "Objetos destructibles";
                case UnstablePortals: return "Portales inestables";
                case ShrinkingArena: return "Arena menguante";
                case AbsurdAwards: return "Premios absurdos";
                default: return id;
            }
        }

        /// <summary>
        /// A null array counts as containing nothing.
        /// </summary>
        public static bool Contains(string[] values, string id)
        {
            if (values == null) return false;
            for (var i = 0; i < values.Length; i++)
                if (string.Equals(values[i], id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
