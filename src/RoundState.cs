/*
 * Plain per-round data where -1 and "none" mark fields that are still unset.
 */
namespace HuevitoRey
{
    internal sealed class RoundState
    {
        public int RoundNumber;
        public bool Ready;
        public string EventId = "none";
        public string RuleId = "none";
        public int PunishmentTarget = -1;
        public int RivalA = -1;
        public int RivalB = -1;
        public int Champion = -1;
        public int BreakableIndex = -1;
    }
}
