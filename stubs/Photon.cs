// Stand-in for Photon PUN, the game's network service: its connection state, set by the host.
namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        public static bool IsConnected { get; set; }
        public static bool IsMasterClient { get; set; }
        public static bool InRoom { get; set; }
        public static Photon.Realtime.Player LocalPlayer { get; set; }
    }
}
