// Stand-in for the game's helpers: the prefab name of an object (its name less "(Clone)"), the main camera, and
// world points to scaled GUI points.
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}
