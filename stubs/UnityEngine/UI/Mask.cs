// Stand-in for Unity UI's Mask and RectMask2D: markers on a rect; RectMask2D clips raycasts to its rect.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Mask : UIBehaviour { }

    public class RectMask2D : UIBehaviour { }
}
