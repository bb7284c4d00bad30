// Stand-in for the game's ship: the vessel a player steers.
using UnityEngine;

public class Ship : MonoBehaviour
{
    public string m_name = "$ship_karve";
}
