/*
 * Keeps a star image in the selected recipe's header after each InventoryGui.UpdateRecipe. It
 * builds the star when first needed and shows it only while a crafting station is in use and a
 * recipe is selected. The star is coloured by pin state and hover. It is torn down when the option
 * is off or when anything throws. All UI references are static fields shared between the postfix,
 * Build, Remove and the nested Toggle. Toggle handles clicks, hover and the tooltip. Build narrows
 * the recipe name to make room for the gamepad hint, and Remove puts the old width back.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Pins
{
  // Star button next to the selected recipe's name: adds or removes the pin.
  [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
  internal static class PinButton
  {
    private const string Name = "JALVATOR_PerfectUI_PinRecipe";
    private const float Size = 30f;
    private static readonly Color Off = new Color(0.93f, 0.89f, 0.80f, 0.4f);
    private static readonly Color OffHot = new Color(0.93f, 0.89f, 0.80f, 0.85f);
    private static readonly Color On = new Color(1f, 0.718f, 0.361f, 1f);
    private static RectTransform _root;
    private static Image _image;
    private static Toggle _hover;
    private static TMP_Text _padHint;
    private static InventoryGui _gui;
    private static RectTransform _name;
    private static Vector2 _nameOffsetMax;

    private static void Postfix(InventoryGui __instance, Player player)
    {
      // With the option off, any existing star is removed on every update, which also restores the
      // name's width.
      if (!ModConfig.PinRecipes.Value)
      {
        if (_root != null) { Remove(); }
        return;
      }

      try
      {
        Apply(__instance, player);
      }
      catch (Exception e)
      {
        PerfectUIPlugin.Log.LogError("Recipe pin button failed: " + e);
        // Clears the static state, so the next update that shows the star runs a fresh Build.
        Remove();
      }
    }

    // True when a crafting station is in use and a recipe is selected; gives that recipe and the quality it would craft.
    internal static bool Current(out Recipe recipe, out int quality)
    {
      recipe = null;
      quality = 1;
      InventoryGui gui = InventoryGui.instance;
      if (gui == null || Player.m_localPlayer == null || Player.m_localPlayer.GetCurrentCraftingStation() == null)
      {
        return false;
      }
      recipe = gui.m_selectedRecipe.Recipe;
      if (recipe == null) { return false; }
      // In the upgrade tab the quality is one above the selected item's, the same rule CraftUnpin
      // uses.
      if (gui.InUpradeTab())
      {
        ItemDrop.ItemData itemData = gui.m_selectedRecipe.ItemData;
        if (itemData == null) { return false; }
        quality = itemData.m_quality + 1;
      }
      return true;
    }

    private static void Apply(InventoryGui gui, Player player)
    {
      Pinned.Load(player);
      bool show = Current(out Recipe recipe, out int quality);
      if (show)
      {
        // Rebuilds when there is no star yet, or when the stored references belong to a different
        // InventoryGui instance.
        if (_root == null || _gui != gui) { Build(gui); }
      }
      // If nothing was shown and nothing was ever built, there is nothing to hide.
      if (_root == null) { return; }

      _root.gameObject.SetActive(show);
      if (show)
      {
        bool pinned = Pinned.IsPinned(recipe, quality);
        // A pinned recipe is always fully lit; an unpinned one brightens only while the pointer is
        // over it.
        _image.color = pinned ? On : (_hover.Hot ? OffHot : Off);
      }
      // The gamepad hint is visible only with the star shown, a gamepad active and gamepad
      // controls enabled.
      Gamepad.Show(_padHint, show && Gamepad.Active && ModConfig.GamepadControls.Value, "JoyBack");
    }

    private static void Build(InventoryGui gui)
    {
      // Remove restores the saved name offset first; without it, each rebuild would narrow the
      // name by another hint width.
      Remove();
      Transform header = gui.m_recipeName != null ? gui.m_recipeName.transform.parent : null;
      if (header == null) { return; }

      // Clears copies left over from an earlier build.
      for (int i = header.childCount - 1; i >= 0; i--)
      {
        if (header.GetChild(i).name == Name) { UnityEngine.Object.DestroyImmediate(header.GetChild(i).gameObject); }
      }
      _gui = gui;

      GameObject go = new GameObject(Name, typeof(RectTransform), typeof(Image));
      go.layer = header.gameObject.layer;
      _root = (RectTransform)go.transform;
      _root.SetParent(header, false);
      // Pins the star to the header's top-right corner, inset 6 units left and down, 30 by 30.
      _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(1f, 1f);
      _root.anchoredPosition = new Vector2(-6f, -6f);
      _root.sizeDelta = new Vector2(Size, Size);

      _image = go.GetComponent<Image>();
      _image.sprite = Shapes.Pin;
      _image.preserveAspect = true;
      _image.color = Off;
      _image.raycastTarget = true;
      // This is the nested Toggle below, a pointer handler, not UnityEngine.UI.Toggle.
      _hover = go.AddComponent<Toggle>();

      _padHint = Gamepad.Hint(_root, "JoyBack", "JALVATOR_PerfectUI_PadPin", gui.m_recipeName);
      RectTransform hint = (RectTransform)_padHint.transform;
      // Anchored at the star's left middle with a right pivot, so the 34-wide hint sits just left
      // of the star.
      hint.anchorMin = hint.anchorMax = new Vector2(0f, 0.5f);
      hint.pivot = new Vector2(1f, 0.5f);
      hint.anchoredPosition = new Vector2(-2f, 0f);
      hint.sizeDelta = new Vector2(34f, Size);

      // Keep the name clear of the hint.
      _name = (RectTransform)gui.m_recipeName.transform;
      _nameOffsetMax = _name.offsetMax;
      // Example: an offsetMax of (0,0) becomes (-34,0), pulling the name's right edge in by the
      // hint's width.
      _name.offsetMax = _nameOffsetMax - new Vector2(hint.sizeDelta.x, 0f);
    }

    internal static void Remove()
    {
      // Puts back the width saved in Build before dropping the reference.
      if (_name != null) { _name.offsetMax = _nameOffsetMax; }
      _name = null;
      if (_root != null) { UnityEngine.Object.Destroy(_root.gameObject); }
      _root = null;
      _image = null;
      _hover = null;
      _padHint = null;
      _gui = null;
    }

    /// <summary>
    /// Hot is read by Apply to choose between the dim and bright unpinned colours.
    /// </summary>
    private sealed class Toggle : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
      internal bool Hot;

      public void OnPointerClick(PointerEventData eventData)
      {
        // Reacts only to left clicks, and only while Current still finds a selected recipe at a
        // station.
        if (eventData.button != PointerEventData.InputButton.Left || !Current(out Recipe recipe, out int quality))
        {
          return;
        }
        Pinned.Toggle(recipe, quality);
        // Re-shows the tip at once, so its text flips between pin and unpin.
        ShowTip();
      }

      public void OnPointerEnter(PointerEventData eventData) { Hot = true; ShowTip(); }

      public void OnPointerExit(PointerEventData eventData) { Hot = false; CategoryTip.Hide(transform); }

      /// <summary>
      /// When Apply hides the star, this clears the hover and its tip so neither lingers.
      /// </summary>
      private void OnDisable() { Hot = false; CategoryTip.Hide(transform); }

      private void ShowTip()
      {
        bool pinned = Current(out Recipe recipe, out int quality) && Pinned.IsPinned(recipe, quality);
        CategoryTip.Show(InventoryGui.instance, (RectTransform)transform, Translations.Get(pinned ? Translations.Key.UnpinRecipe : Translations.Key.PinRecipe), Translations.Get(Translations.Key.PinRecipeHint), true, false, false, null);
      }
    }
  }
}
