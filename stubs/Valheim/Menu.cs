// Stand-in for the game's pause menu: shown and hidden, the time of the last save and the cloud storage warning.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    public static bool ExceedCloudStorageTest;
    public System.DateTime m_lastSavedDate;
    public bool m_rebuildLayout;
    public bool m_cloudStorageWarningShown;
    public GameObject m_settingsPrefab;

    // Records the save and warns when the cloud has too little room for the next one.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SaveFinished()
    {
        m_lastSavedDate = System.DateTime.Now;
        m_rebuildLayout = true;
        if (!SaveSystem.CanSaveToCloudStorage(ZNet.GetWorldIfIsHost(), Game.instance?.GetPlayerProfile()) || ExceedCloudStorageTest) ShowCloudStorageLowNextSaveWarning();
    }

    public void ShowCloudStorageLowNextSaveWarning() => m_cloudStorageWarningShown = true;
}
