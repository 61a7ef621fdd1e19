// Stand-in for Photon.Pun, the game's networking library, which cannot be had here. It holds only
// what TruckStorage and its tests call: whether the game is in a room and is its master client (set
// by the host's part), and room objects made as Photon's default prefab pool makes them.
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            var prefab = Resources.Load<GameObject>(prefabName);
            return prefab == null ? null : Object.Instantiate(prefab, position, rotation);
        }
    }
}
