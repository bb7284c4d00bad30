// Stand-in for the game's inventory window: shown with or without an open container; each frame it fills the
// player grid and, with a container open, the container panel above it (name, weight, Take all and Stack all over its
// grid). It holds the character sheet (its PVP row above the grid) and, to its left, the crafting panel with its tab, so
// that no panel lies over another's cells; it takes the gamepad's group steps and close button (which closes an open
// trophies, skills or texts dialog before the window), and keeps the item picked up from a cell in hand until a click
// on a cell drops it there.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public bool m_visible;
    public RectTransform m_container;
    public TextMeshProUGUI m_containerName;
    public TextMeshProUGUI m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;
    public RectTransform m_player;
    public RectTransform m_crafting;
    public Button m_tabCraft;
    public RectTransform m_repairPanel;
    public Image m_repairPanelSelection;
    public Button m_repairButton;
    public Image m_repairButtonGlow;
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;
    public SkillsDialog m_skillsDialog;
    public TextsDialog m_textsDialog;
    public GameObject m_trophiesPanel;
    public UIGroupHandler[] m_uiGroups;
    public int m_activeGroup = 1;
    public UIGroupHandler m_inventoryGroup;
    public RectTransform m_inventoryRoot;
    public Toggle m_pvp;

    public struct RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
        public GameObject InterfaceElement;
        public bool CanCraft;

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject interfaceElement, bool canCraft)
        {
            Recipe = recipe;
            ItemData = itemData;
            InterfaceElement = interfaceElement;
            CanCraft = canCraft;
        }
    }

    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize = 300f;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public TextMeshProUGUI m_recipeName;
    public TextMeshProUGUI m_recipeDecription;
    public GameObject[] m_recipeRequirementList = new GameObject[4];
    public Image m_minStationLevelIcon;
    public Button m_craftButton;
    public Button m_tabUpgrade;
    public float m_craftDuration = 2f;
    public float m_craftTimer = -1f;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_multiCraftAmount = 1;
    public bool m_touchMultiCrafting;
    public float m_craftBonusChance = 0.1f;
    public int m_craftBonusAmount = 1;
    public EffectList m_craftBonusEffect = new EffectList();
    public List<string> m_trophyList = new List<string>();
    public AchievementsGui m_achievementsPanel;
    public TextMeshProUGUI m_achievementsCheatedText;

    /// <summary>
    /// The game's window comes as a prefab whose children and references are set in the editor.
    /// This stub makes each child in code instead, and places the player panel at the centre, the
    /// crafting panel 600 to its left, and the container 460 above it.
    /// </summary>
    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>();
        m_player = (RectTransform)Child("Player", transform).transform;
        m_player.sizeDelta = new Vector2(600f, 420f);
        Child("Bkg", m_player).AddComponent<Image>();
        m_crafting = (RectTransform)Child("Crafting", transform).transform;
        m_crafting.sizeDelta = new Vector2(560f, 700f);
        m_crafting.anchoredPosition = new Vector2(-600f, 0f);
        Child("Bkg", m_crafting).AddComponent<Image>();
        m_tabCraft = ButtonIn(m_crafting, "TabCraft", "$inventory_craftbutton", () => { });
        m_tabCraft.gameObject.AddComponent<UIGamePad>().m_hint = Child("JoyHint", m_tabCraft.transform);
        m_splitDialog = Child("SplitDialog", transform).AddComponent<SplitDialog>();
        m_splitDialog.gameObject.SetActive(false);
        m_variantDialog = Child("VariantDialog", transform).AddComponent<VariantDialog>();
        m_variantDialog.gameObject.SetActive(false);
        GameObject skills = Child("Skills", transform);
        skills.SetActive(false);
        m_skillsDialog = skills.AddComponent<SkillsDialog>();
        GameObject texts = Child("Texts", transform);
        texts.SetActive(false);
        m_textsDialog = texts.AddComponent<TextsDialog>();
        m_trophiesPanel = Child("TrophiesPanel", transform);
        m_trophiesPanel.SetActive(false);
        m_playerGrid = InventoryGrid.Create("PlayerGrid", m_player);
        m_container = (RectTransform)Child("Container", transform).transform;
        m_container.sizeDelta = new Vector2(300f, 360f);
        m_container.anchoredPosition = new Vector2(0f, 460f);
        Child("sunken", m_container);
        m_containerName = Child("Name", m_container).AddComponent<TextMeshProUGUI>();
        m_containerGrid = InventoryGrid.Create("ContainerGrid", m_container);
        ((RectTransform)m_containerGrid.transform).anchoredPosition = new Vector2(0f, -110f);
        m_containerWeight = Child("Text", Child("Weight", m_container).transform).AddComponent<TextMeshProUGUI>();
        m_takeAllButton = ButtonIn(m_container, "TakeAll", "$inventory_takeall", OnTakeAll);
        m_stackAllButton = ButtonIn(m_container, "StackAll", "$inventory_stackall", OnStackAll);
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_uiGroups = new[] { Group(m_containerGrid), Group(m_playerGrid), m_crafting.gameObject.AddComponent<UIGroupHandler>() };
        m_inventoryGroup = gameObject.AddComponent<UIGroupHandler>();
        m_inventoryGroup.m_userActive = true;
        m_inventoryRoot = m_player;
        var pvpRow = (RectTransform)Child("PVPPanel", m_player).transform;
        pvpRow.anchoredPosition = new Vector2(0f, 130f);
        m_pvp = Child("PVP", pvpRow).AddComponent<Toggle>();
        Child("Image", ButtonIn(m_pvp.transform.parent, "Achievements", "", OnOpenAchievements).transform).AddComponent<Image>();
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabCraft.gameObject.AddComponent<ButtonSfx>();
        m_tabCraft.interactable = false;
        m_tabUpgrade = ButtonIn(m_crafting, "TabUpgrade", "$inventory_upgradebutton", OnTabUpgradePressed);
        m_recipeListRoot = (RectTransform)Child("RecipeListRoot", Child("RecipeList", m_crafting).transform).transform;
        m_uiGroups = new[] { m_uiGroups[0], m_uiGroups[1], m_uiGroups[2], m_recipeListRoot.gameObject.AddComponent<UIGroupHandler>() };
        m_recipeElementPrefab = Child("RecipeElement", transform);
        m_recipeElementPrefab.SetActive(false);
        m_recipeElementPrefab.AddComponent<Button>();
        Child("icon", m_recipeElementPrefab.transform).AddComponent<Image>();
        Child("name", m_recipeElementPrefab.transform).AddComponent<TextMeshProUGUI>();
        Transform description = Child("Decription", m_crafting).transform;
        m_recipeName = Child("Name", description).AddComponent<TextMeshProUGUI>();
        m_recipeDecription = Child("Description", description).AddComponent<TextMeshProUGUI>();
        for (int i = 0; i < m_recipeRequirementList.Length; i++) m_recipeRequirementList[i] = Child("res_" + i, description);
        m_minStationLevelIcon = Child("MinLevel", description).AddComponent<Image>();
        m_craftButton = ButtonIn(description, "CraftButton", "$inventory_craftbutton", OnCraftPressed);
        if (m_repairButton == null) m_repairButton = ButtonIn(m_crafting, "RepairButton", "", OnRepairPressed);
        if (m_repairPanel == null) m_repairPanel = (RectTransform)Child("RepairPanel", m_crafting).transform;
        if (m_repairPanelSelection == null) m_repairPanelSelection = Child("RepairPanelSelection", m_crafting).AddComponent<Image>();
        m_achievementsPanel = Child("Achievements", transform).AddComponent<AchievementsGui>();
        m_achievementsPanel.gameObject.SetActive(false);
        m_achievementsCheatedText = Child("CheatedText", m_achievementsPanel.transform).AddComponent<TextMeshProUGUI>();
    }

    private static UIGroupHandler Group(InventoryGrid grid) => grid.m_uiGroup = grid.gameObject.AddComponent<UIGroupHandler>();

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private static Button ButtonIn(Transform parent, string name, string label, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go = Child(name, parent);
        go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        Child("Text", go.transform).AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(label);
        return button;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        if (ZInput.GetButtonDown("JoyButtonB"))
        {
            if (m_trophiesPanel.activeSelf) OnCloseTrophies();
            else if (m_skillsDialog.gameObject.activeSelf) m_skillsDialog.OnClose();
            else if (m_textsDialog.gameObject.activeSelf) m_textsDialog.OnClose();
            else Hide();
            return;
        }
        if (ZInput.GetButtonDown("JoyTabLeft")) SetActiveGroup(m_activeGroup - 1, true);
        if (ZInput.GetButtonDown("JoyTabRight")) SetActiveGroup(m_activeGroup + 1, true);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
        UpdateGamepad();
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        m_container.gameObject.SetActive(m_currentContainer != null);
        if (m_currentContainer == null) return;
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
        m_containerWeight.text = Mathf.CeilToInt(m_currentContainer.GetInventory().GetTotalWeight()).ToString();
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        SetActiveGroup(activeGroup, false);
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        CloseContainer();
        SetupDragItem(null, null, 1);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount = 1)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = item != null ? Child("DragItem", transform) : null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++) m_uiGroups[i].SetActive(i == m_activeGroup);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        int index = Array.IndexOf(m_uiGroups, group);
        if (index >= 0) SetActiveGroup(index, playSound);
    }

    // With an item in hand the click drops it on the cell; otherwise it picks the cell's item up (all of it, or half
    // with the split modifier), moves it to the other open inventory, or drops it on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting()) return;
        if (m_dragGo != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                Inventory other = grid == m_playerGrid ? m_currentContainer?.GetInventory() : player.GetInventory();
                other?.MoveItemToThis(grid.GetInventory(), item);
                break;
            case InventoryGrid.Modifier.Drop:
                player.DropItem(grid.GetInventory(), item, item.m_stack);
                break;
            case InventoryGrid.Modifier.Split:
                SetupDragItem(item, grid.GetInventory(), Mathf.Max(1, item.m_stack / 2));
                break;
            default:
                SetupDragItem(item, grid.GetInventory(), item.m_stack);
                break;
        }
    }

    public void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragGo != null) OnSelectedItem(grid, item, pos, InventoryGrid.Modifier.Select);
    }

    public void OnEnterElement(InventoryElement element) { }

    public bool CanDropDragOntoItem(ItemDrop.ItemData item)
    {
        return m_dragItem != null && item != null && item != m_dragItem && item.m_shared.m_name == m_dragItem.m_shared.m_name
            && item.m_quality == m_dragItem.m_quality && item.m_stack < item.m_shared.m_maxStackSize;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        if (m_currentContainer != null && Player.m_localPlayer != null) m_currentContainer.TakeAll(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        if (m_currentContainer != null) m_currentContainer.StackAll();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    // Something in hand from an inventory that is neither the player's nor the open container's is let go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_dragInventory != null && m_dragInventory != player.GetInventory()
            && (m_currentContainer == null || m_dragInventory != m_currentContainer.GetInventory())) SetupDragItem(null, null, 1);
    }

    public bool InCraftTab() => !m_tabCraft.interactable;
    public bool InUpradeTab() => !m_tabUpgrade.interactable;

    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    // The known recipes the current station makes, or none away from a station.
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        var recipes = new List<Recipe>();
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station != null && ObjectDB.instance != null)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe.m_item != null && recipe.m_enabled && player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)
                    && (recipe.m_craftingStation == null || recipe.m_craftingStation.m_name == station.m_name)) recipes.Add(recipe);
        UpdateRecipeList(recipes);
        SetRecipe(m_availableRecipes.Count > 0 ? Mathf.Max(0, GetSelectedItemIndex()) : -1, focusView);
    }

    // A row per recipe on the craft tab, per owned item below its top quality on the upgrade tab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (!InUpradeTab())
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1, 1));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, m_availableRecipes.Count * -m_recipeListSpace);
        element.transform.Find("icon").GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
        TMP_Text name = element.transform.Find("name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (item != null ? " +" + (item.m_quality + 1) : "");
        name.color = canCraft ? Color.white : new Color(0.66f, 0.66f, 0.66f, 1f);
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    public int GetSelectedItemIndex() => m_selectedRecipe.InterfaceElement == null ? -1 : m_availableRecipes.FindIndex(p => p.InterfaceElement == m_selectedRecipe.InterfaceElement);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedRecipe(GameObject button) => SetRecipe(m_availableRecipes.FindIndex(p => p.InterfaceElement == button), false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRecipe(int index, bool center)
    {
        // Only the selection changes here, and center is ignored. The game's window also scrolls
        // the recipe list to the chosen row when center is set.
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default(RecipeDataPair);
    }

    // Shows the selected recipe and runs the craft timer; crafting happens when it runs out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe != null)
        {
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
            m_recipeName.text = Localization.instance.Localize(shared.m_name) + (quality > 1 ? " +" + quality : "");
            m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(recipe.m_item.m_itemData, quality, true, Game.m_worldLevel, recipe.m_amount));
            m_craftButton.interactable = player.HaveRequirements(recipe, false, quality, 1) && m_craftTimer < 0f;
        }
        else
        {
            m_recipeName.text = "";
            m_recipeDecription.text = "";
        }
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
    }

    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null || m_craftTimer >= 0f) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int times = m_touchMultiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        for (int i = 0; i < times && player.HaveRequirements(recipe, false, quality, 1); i++)
        {
            player.ConsumeResources(recipe.m_resources, quality, -1, 1);
            if (m_craftUpgradeItem != null)
            {
                ItemDrop.ItemData upgraded = m_craftUpgradeItem.Clone();
                upgraded.m_quality = quality;
                upgraded.m_durability = upgraded.GetMaxDurability();
                player.GetInventory().RemoveItem(m_craftUpgradeItem);
                player.GetInventory().AddItem(upgraded, upgraded.m_stack, m_craftUpgradeItem.m_gridPos.x, m_craftUpgradeItem.m_gridPos.y);
                break;
            }
            ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
            made.m_dropPrefab = recipe.m_item.gameObject;
            made.m_stack = recipe.m_amount;
            made.m_crafterID = player.GetPlayerID();
            made.m_crafterName = player.GetPlayerName();
            made.m_durability = made.GetMaxDurability();
            player.GetInventory().AddItem(made);
            Game.instance?.IncrementPlayerStat(PlayerStatType.Crafts, 1f);
        }
        UpdateCraftingPanel();
    }

    /// <summary>
    /// Any station here repairs any damaged item that uses durability. The game also requires the
    /// station to be the one in the item's recipe, at a high enough level.
    /// </summary>
    public bool CanRepair(ItemDrop.ItemData item)
    {
        CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        return station != null && item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
    }

    public bool HaveRepairableItems() => Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().GetAllItems().Exists(CanRepair);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRepair()
    {
        bool station = Player.m_localPlayer != null && Player.m_localPlayer.GetCurrentCraftingStation() != null;
        m_repairButton.gameObject.SetActive(station);
        m_repairPanel.gameObject.SetActive(station);
        m_repairPanelSelection.gameObject.SetActive(station);
        m_repairButton.interactable = HaveRepairableItems();
    }

    public void OnRepairPressed()
    {
        ItemDrop.ItemData item = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().GetAllItems().Find(CanRepair) : null;
        if (item == null) return;
        item.m_durability = item.GetMaxDurability();
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (ZInput.IsGamepadActive() && m_activeGroup == 3) UpdateRecipeGamepadInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeGamepadInput()
    {
        if (m_availableRecipes.Count == 0) return;
        int index = GetSelectedItemIndex();
        if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) SetRecipe(Mathf.Min(index + 1, m_availableRecipes.Count - 1), true);
        else if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) SetRecipe(Mathf.Max(index - 1, 0), true);
    }

    public void OnOpenTrophies()
    {
        m_trophiesPanel.SetActive(true);
        UpdateTrophyList();
    }

    public void OnCloseTrophies() => m_trophiesPanel.SetActive(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTrophyList()
    {
        m_trophyList.Clear();
        if (Player.m_localPlayer != null) m_trophyList.AddRange(Player.m_localPlayer.GetTrophies());
    }

    public void OnOpenAchievements()
    {
        m_achievementsPanel.gameObject.SetActive(true);
        UpdateAchievementsList();
    }

    public void OnCloseAchievements() => m_achievementsPanel.gameObject.SetActive(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAchievementsList() => m_achievementsPanel.UpdateList();
}
