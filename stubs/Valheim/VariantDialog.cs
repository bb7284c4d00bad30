// Stand-in for the game's item variant picker dialog: open or not.
using UnityEngine;

public class VariantDialog : MonoBehaviour
{
}
