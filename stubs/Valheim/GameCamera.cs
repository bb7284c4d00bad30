// Stand-in for the game's camera controller: free-fly mode or not.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}
