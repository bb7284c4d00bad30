// Stand-in for the game's Localize component: translates the "$key" tokens of its object's text when it wakes.
using TMPro;
using UnityEngine;

public class Localize : MonoBehaviour
{
    private void Awake()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null) text.text = Localization.instance.Localize(text.text);
    }
}
