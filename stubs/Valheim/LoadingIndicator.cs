// Stand-in for the game's loading indicator: the colours of its spinner, progress bar and text.
using UnityEngine;

public class LoadingIndicator : MonoBehaviour
{
    public Color m_spinnerOriginalColor = Color.white;
    public Color m_progressIndicatorOriginalColor = Color.white;
    public Color m_textOriginalColor = Color.white;
}
