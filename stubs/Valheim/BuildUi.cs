// Stand-in for the game's build menu: piece lists shown as tabs (the by-usage list with its tags), a button per tag
// and a button per piece of the selected list and tag that matches the search; hovering, picking and navigating to a
// piece button.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void UpdateAvailableTags(PieceTable pieceTable);
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
}

public class ByUsagePieceList : IPieceList
{
    public Piece.UsageTagFlags[] m_usageTags = { Piece.UsageTagFlags.Crafting, Piece.UsageTagFlags.Building, Piece.UsageTagFlags.Furniture, Piece.UsageTagFlags.Misc };
    public List<int> m_availableTags = new List<int>();

    public string DisplayName => "By usage";
    public bool ShowTags => true;
    public bool CanCustomizeTags => false;
    public int TagCount => m_availableTags.Count;
    public int TagSeparatorIndex => -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTagDisplayName(int index) => m_usageTags[m_availableTags[index]].ToString();

    public int GetTagIdByIndex(int index) => m_availableTags[index];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_availableTags.Clear();
        for (int tag = 0; tag < m_usageTags.Length; tag++)
            foreach (Piece piece in pieceTable.m_availablePieces)
                if ((piece.m_usageTags & m_usageTags[tag]) != 0) { m_availableTags.Add(tag); break; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (tagId < 0 || tagId < m_usageTags.Length && (piece.m_usageTags & m_usageTags[tagId]) != 0) resultOut.Add(piece);
    }
}

public class BuildUi : MonoBehaviour
{
    public List<IPieceList> m_pieceLists = new List<IPieceList> { new ByUsagePieceList() };
    public int m_currentPieceList;
    public int m_currentTagId = -1;
    public PieceTable m_currentBuildTool;
    public Piece m_selectedPiece;
    public RectTransform m_tabContainer;
    public RectTransform m_tagContainer;
    public RectTransform m_pieceView;
    public TabHandler m_tabHandler;
    public List<Button> m_tabButtons = new List<Button>();
    public List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    public BuildUiTagButton m_showAllTagsButton;
    public BuildUiTagButton m_addFavoriteTagButton;
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public BuildUiPieceButton m_currentHoveredPieceButton;
    public GUIFramework.GuiInputField m_searchField;
    private readonly List<Piece> m_pieces = new List<Piece>();

    public void Awake()
    {
        m_tabContainer = Child("TabContainer", transform);
        m_tabHandler = m_tabContainer.gameObject.AddComponent<TabHandler>();
        m_tagContainer = Child("TagContainer", transform);
        m_pieceView = Child("PieceView", transform);
        m_pieceView.sizeDelta = new Vector2(800f, 400f);
        m_pieceView.gameObject.AddComponent<Image>();
        m_searchField = Child("SearchField", transform).gameObject.AddComponent<GUIFramework.GuiInputField>();
        m_searchField.textComponent = Child("Text", m_searchField.transform).gameObject.AddComponent<TextMeshProUGUI>();
        Child("SearchBarHint", m_searchField.transform).gameObject.AddComponent<TextMeshProUGUI>().text = "$hud_searchpieces";
        m_searchField.onValueChanged.AddListener(_ => UpdatePieceButtons());
        m_showAllTagsButton = BuildUiTagButton.Create(this, "ShowAll", -1);
        m_addFavoriteTagButton = BuildUiTagButton.Create(this, "AddFavorite", -2);
        for (int i = 0; i < m_pieceLists.Count; i++)
        {
            int index = i;
            Button tab = Child(m_pieceLists[i].DisplayName, m_tabContainer).gameObject.AddComponent<Button>();
            tab.gameObject.AddComponent<Image>();
            Child("Text", tab.transform).gameObject.AddComponent<TextMeshProUGUI>().text = m_pieceLists[i].DisplayName;
            tab.onClick.AddListener(() => SelectPieceList(index, false));
            m_tabButtons.Add(tab);
            m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = tab });
        }
    }

    public static RectTransform Child(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    public void Show(PieceTable buildTool)
    {
        m_currentBuildTool = buildTool;
        buildTool.UpdateAvailable();
        foreach (IPieceList list in m_pieceLists) list.UpdateAvailableTags(buildTool);
        if (Hud.instance != null) Hud.instance.m_pieceSelectionVisible = true;
        SelectPieceList(m_currentPieceList, true);
    }

    public void Hide()
    {
        if (Hud.instance != null) Hud.instance.m_pieceSelectionVisible = false;
        m_currentHoveredPieceButton = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_currentBuildTool != null && Hud.IsPieceSelectionVisible()) NavigationUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NavigationUpdate()
    {
        if (m_pieceButtons.Count == 0 || !ZInput.IsGamepadActive()) return;
        int at = m_pieceButtons.IndexOf(m_currentHoveredPieceButton);
        if (ZInput.GetButtonDown("JoyDPadRight")) OnNavigatedToPieceButton(m_pieceButtons[Mathf.Min(at + 1, m_pieceButtons.Count - 1)]);
        else if (ZInput.GetButtonDown("JoyDPadLeft")) OnNavigatedToPieceButton(m_pieceButtons[Mathf.Max(at - 1, 0)]);
        else if (ZInput.GetButtonDown("JoyButtonA") && m_currentHoveredPieceButton != null) m_currentHoveredPieceButton.OnClickButton();
    }

    public void SelectPieceList(int index, bool keepTag)
    {
        m_currentPieceList = index;
        if (!keepTag) m_currentTagId = -1;
        m_tabHandler.SetActiveTab(index);
        UpdateTagButtons();
        UpdatePieceButtons();
    }

    public void SelectTag(int tagId)
    {
        m_currentTagId = tagId;
        UpdatePieceButtons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTagButtons()
    {
        foreach (BuildUiTagButton button in m_tagButtons) Destroy(button.gameObject);
        m_tagButtons.Clear();
        if (m_currentPieceList < 0 || m_currentPieceList >= m_pieceLists.Count) return;
        IPieceList list = m_pieceLists[m_currentPieceList];
        if (!list.ShowTags) return;
        for (int i = 0; i < list.TagCount; i++)
        {
            BuildUiTagButton button = BuildUiTagButton.Create(this, list.GetTagDisplayName(i), list.GetTagIdByIndex(i));
            m_tagButtons.Add(button);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePieceButtons()
    {
        m_pieces.Clear();
        if (m_currentBuildTool != null && m_currentPieceList >= 0 && m_currentPieceList < m_pieceLists.Count)
            m_pieceLists[m_currentPieceList].GetAvailablePiecesWithTag(m_currentTagId, m_currentBuildTool, m_pieces);
        string search = m_searchField.text;
        if (!string.IsNullOrEmpty(search))
            m_pieces.RemoveAll(piece => Localization.instance.Localize(piece.m_name).IndexOf(search, System.StringComparison.OrdinalIgnoreCase) < 0);
        while (m_pieceButtons.Count < m_pieces.Count) m_pieceButtons.Add(BuildUiPieceButton.Create(this));
        while (m_pieceButtons.Count > m_pieces.Count)
        {
            BuildUiPieceButton extra = m_pieceButtons[m_pieceButtons.Count - 1];
            m_pieceButtons.RemoveAt(m_pieceButtons.Count - 1);
            if (m_currentHoveredPieceButton == extra) m_currentHoveredPieceButton = null;
            DestroyImmediate(extra.gameObject);
        }
        for (int i = 0; i < m_pieces.Count; i++) m_pieceButtons[i].SetPiece(m_pieces[i]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverPiece(BuildUiPieceButton button) => m_currentHoveredPieceButton = button;

    /// <summary>
    /// The piece is only stored here, while picking a piece in the game's build menu also makes it
    /// the piece the player places.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectPiece(Piece piece) => m_selectedPiece = piece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNavigatedToPieceButton(BuildUiPieceButton button) => m_currentHoveredPieceButton = button;
}

public class BuildUiPieceButton : MonoBehaviour, IPointerEnterHandler
{
    public BuildUi m_buildUi;
    public Button m_button;
    public Image m_icon;
    public Image m_favoriteStar;
    public Piece Piece { get; set; }

    public static BuildUiPieceButton Create(BuildUi ui)
    {
        RectTransform rect = BuildUi.Child("PieceButton", ui.m_pieceView);
        rect.sizeDelta = new Vector2(64f, 64f);
        BuildUiPieceButton button = rect.gameObject.AddComponent<BuildUiPieceButton>();
        button.m_buildUi = ui;
        button.m_button = rect.gameObject.AddComponent<Button>();
        button.m_button.targetGraphic = rect.gameObject.AddComponent<Image>();
        button.m_button.onClick.AddListener(button.OnClickButton);
        button.m_icon = BuildUi.Child("Icon", rect).gameObject.AddComponent<Image>();
        button.m_favoriteStar = BuildUi.Child("FavoriteStar", rect).gameObject.AddComponent<Image>();
        button.m_favoriteStar.gameObject.SetActive(false);
        return button;
    }

    public void SetPiece(Piece piece)
    {
        Piece = piece;
        m_icon.sprite = piece != null ? piece.m_icon : null;
    }

    public void OnPointerEnter(PointerEventData eventData) => m_buildUi.OnHoverPiece(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClickButton() => m_buildUi.OnSelectPiece(Piece);
}

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
    public Button m_button;
    public TMP_Text m_text;

    public static BuildUiTagButton Create(BuildUi ui, string name, int tagId)
    {
        RectTransform rect = BuildUi.Child(name, ui.m_tagContainer);
        BuildUiTagButton button = rect.gameObject.AddComponent<BuildUiTagButton>();
        button.m_tagId = tagId;
        button.m_button = rect.gameObject.AddComponent<Button>();
        button.m_text = BuildUi.Child("Text", rect).gameObject.AddComponent<TextMeshProUGUI>();
        button.m_text.text = name;
        if (tagId != -2) button.m_button.onClick.AddListener(() => ui.SelectTag(tagId));
        return button;
    }
}
