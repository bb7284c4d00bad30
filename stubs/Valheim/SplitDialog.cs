// Stand-in for the game's stack split dialog: open or not.
using UnityEngine;

public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}
