// Stand-in for the network's Photon.Realtime types: the room and the players in it. Only the
// members that the plugin, the example and the tests call.
namespace Photon.Realtime
{
    public class Room
    {
        public string Name { get; set; }
        public int PlayerCount { get; set; }
        /// <summary>The host can change it; the stand-in has no server to refuse.</summary>
        public int MaxPlayers { get; set; }
    }

    public class Player
    {
        public bool IsMasterClient { get; set; }
    }
}
