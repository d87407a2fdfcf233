// Stand-in for Photon (PUN): the local player, that the game (the host) sets up.
namespace Photon.Realtime
{
    public class Player { }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Photon.Realtime.Player LocalPlayer { get; set; }
    }
}
