// Stand-in for the game's own types that the plugin reads: the local player, its grabber and an item with a battery.
using Photon.Pun;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public bool Crouching;
    public float EnergyCurrent;
    public float EnergyStart;
    public PlayerAvatar playerAvatarScript;

    private void Awake()
    {
        instance = this;
    }

    // The game moves the player here; the plugin adds its postfix.
    private void FixedUpdate()
    {
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal;
    public PhysGrabber physGrabber;

    private void Awake()
    {
        instance = this;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PhysGrabObject grabbedPhysGrabObject;
}

public class PhysGrabObject : MonoBehaviour
{
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife;
    public int batteryBars;

    // Adds up to a full battery (100) and returns what it added.
    public float ReceiveCharge(float amount)
    {
        float added = Mathf.Min(amount, 100f - batteryLife);
        batteryLife += added;
        return added;
    }
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer()
    {
        return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    }
}
