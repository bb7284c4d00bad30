// Stand-in for the game's UIInputHint: the component that shows a control's key hint; nothing is shown here.
using UnityEngine;

public class UIInputHint : MonoBehaviour
{
}
