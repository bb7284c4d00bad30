// Stand-in for the game's barber window: visible or not.
using UnityEngine;

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool s_barberVisible;

    public static bool IsBarberGuiVisible() => s_barberVisible;
}
