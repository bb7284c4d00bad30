// Stand-in for the game's button helpers: ButtonSfx (the sounds a button plays), ButtonImageColor and ButtonTextColor
// (the image and text colours a button keeps for its states).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    public GameObject m_selectSfxPrefab;
    public bool m_sfxPrefabVibrationOnly;
    public bool m_selectSfxPrefabVibrationOnly;
    public GameObject m_lastPlayed;

    public void PlaySfx(GameObject prefab, bool vibrationOnly) => m_lastPlayed = prefab;
}

public class ButtonImageColor : MonoBehaviour
{
    public Color m_defaultColor = Color.white;
    public Color m_disabledColor = Color.grey;
}

public class ButtonTextColor : MonoBehaviour
{
    public TMP_Text m_text;
    public Color m_defaultColor = Color.white;
    public Color m_defaultMeshColor = Color.white;
    public Color m_disabledColor = Color.grey;

    private void Awake()
    {
        if (m_text == null) m_text = GetComponentInChildren<TMP_Text>(true);
    }
}
