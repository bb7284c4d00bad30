// Stand-in for the game's platform layer: its per-frame update drains the queued platform callbacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public readonly Queue<Action> m_callbacks = new Queue<Action>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        while (m_callbacks.Count > 0) m_callbacks.Dequeue()();
    }
}
