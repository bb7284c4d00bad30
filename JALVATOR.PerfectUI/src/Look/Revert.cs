/*
 * Tracks every change the styling code makes to the game's UI so that an unload can undo it.
 * Callers register what they create (Own), the components they add (Add, Ensure, Group),
 * reparenting (Moving), hiding (Hide), free-form undo actions (OnUndo) and RectTransforms they
 * will write (Touch). Before changing anything, they snapshot original state with Keep or KeepOne,
 * which build one Look per component type and mark each original with a Twin so that copies the
 * game instantiates later can be traced back. All() finds those copies first, unwinds every
 * record, restores the Looks, repairs the copies by a three-way comparison and clears all state.
 * The copy pairs are left through Carry for RestyleFormerCopies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look
{
  // Records what we changed, so the mod can be unloaded in place: every patch and hook is
  // undone, everything we created is destroyed, and all state we styled is put back the way
  // the game left it.
  internal static class Revert
  {
    /// <summary>
    /// Every GameObject made through Own, destroyed in All. MadeIds gives constant-time membership
    /// so Walk and KeepOne can skip our own objects; it is not pruned along with Made.
    /// </summary>
    private static readonly List<GameObject> Made = new List<GameObject>();
    private static readonly HashSet<int> MadeIds = new HashSet<int>();

    /// <summary>
    /// Components added to the game's objects through Add, destroyed in reverse order of addition
    /// when unloading.
    /// </summary>
    private static readonly List<Component> Added = new List<Component>();
    /// <summary>
    /// One entry per reparented transform: its first parent, its sibling index and, for a
    /// RectTransform, a touched RectLook so its layout is written back after re-parenting. Moving
    /// keeps only the first record per child.
    /// </summary>
    private static readonly List<(Transform child, Transform parent, int sibling, Look look)> Moved =
      new List<(Transform, Transform, int, Look)>();
    /// <summary>
    /// Objects deactivated through Hide. HiddenIds keeps each listed once, and only objects that
    /// were active are listed, so the unload reactivates nothing the game had hidden itself.
    /// </summary>
    private static readonly List<GameObject> Hidden = new List<GameObject>();
    private static readonly HashSet<int> HiddenIds = new HashSet<int>();
    /// <summary>
    /// CanvasGroups that already existed on the game's objects, with the values they had on first
    /// access. Groups that Group had to create are in Added instead and are simply destroyed.
    /// </summary>
    private static readonly List<(CanvasGroup group, float alpha, bool interactable, bool blocks)> Groups =
      new List<(CanvasGroup, float, bool, bool)>();

    /// <summary>
    /// Every snapshot to restore, in capture order.
    /// </summary>
    private static readonly List<Look> Looks = new List<Look>();
    /// <summary>
    /// The one RectLook per RectTransform instance id, shared by Touch and Capture so a transform
    /// is never snapshotted twice into Looks.
    /// </summary>
    private static readonly Dictionary<int, RectLook> Rects = new Dictionary<int, RectLook>();
    /// <summary>
    /// Instance ids of components already captured; Kept.Add both tests and records in one step.
    /// </summary>
    private static readonly HashSet<int> Kept = new HashSet<int>();
    /// <summary>
    /// Callbacks run last-registered-first at the end of the unload.
    /// </summary>
    private static readonly List<Action> Undo = new List<Action>();

    // Instance id -> the object a twin was first put on, so the copies the game made of it
    // can be found.
    private static readonly Dictionary<int, GameObject> TwinSources = new Dictionary<int, GameObject>();
    // Original -> the type of each component we added to it, by instance id, so the unload
    // can strip the game's own copy of those components as well.
    private static readonly Dictionary<int, List<Type>> AddedTypes = new Dictionary<int, List<Type>>();
    // Original component -> its remembered state, by instance id.
    private static readonly Dictionary<int, Look> ByComponent = new Dictionary<int, Look>();

    internal static bool Quitting;

    /// <summary>
    /// Reused by Walk for GetComponents. Reuse is possible because Walk only recurses into children
    /// after it has finished iterating the buffer.
    /// </summary>
    private static readonly List<Component> Buffer = new List<Component>(16);

    // Made is pruned of destroyed objects as it grows, so a long session does not keep every
    // object it ever made.
    private static int _pruneAt = 4096;

    /// <summary>
    /// Climbs from t to the root and returns true if any ancestor carries Ours or has already been
    /// renamed for unloading. SweepCopies uses this to leave our own text alone.
    /// </summary>
    private static bool InOurs(Transform t)
    {
      for (; t != null; t = t.parent)
      {
        if (t.name == "JALVATOR_Unloaded" || t.GetComponent<Ours>() != null) return true;
      }
      return false;
    }

    /// <summary>
    /// Tags the object with Ours, so that SweepCopies can still find it and InOurs can recognise
    /// its subtree. It then records the object for destruction and returns it unchanged for
    /// chaining.
    /// </summary>
    internal static GameObject Own(GameObject go)
    {
      if (go == null) return go;
      if (go.GetComponent<Ours>() == null) go.AddComponent<Ours>();
      Made.Add(go);
      MadeIds.Add(go.GetInstanceID());
      // Pruning drops destroyed entries and resets the threshold to twice the survivors, never
      // below 4096. For example, 4097 entries with 3000 alive give a next threshold of 6000, while
      // 1000 alive give 4096.
      if (Made.Count > _pruneAt)
      {
        Made.RemoveAll(g => g == null);
        _pruneAt = Math.Max(4096, Made.Count * 2);
      }
      return go;
    }

    /// <summary>
    /// Adds the component and records it for destruction. It also records its type under the
    /// object's id, once per type, so SweepCopies can remove the same type from copies the game
    /// made of this object.
    /// </summary>
    internal static T Add<T>(GameObject go) where T : Component
    {
      var c = go.AddComponent<T>();
      Added.Add(c);
      int id = go.GetInstanceID();
      if (!AddedTypes.TryGetValue(id, out var types)) AddedTypes[id] = types = new List<Type>();
      if (!types.Contains(typeof(T))) types.Add(typeof(T));
      return c;
    }

    // AddComponent, or the component already on the object.
    internal static T Ensure<T>(GameObject go) where T : Component
    {
      var c = go.GetComponent<T>();
      // A component that was already present is returned without being recorded, so it stays after
      // unloading.
      return c != null ? c : Add<T>(go);
    }

    /// <summary>
    /// A missing CanvasGroup is created and will be destroyed on unload. For an existing one, only
    /// the first call records its alpha, interactable and blocksRaycasts; later calls find it in
    /// Groups and return it, so the recorded values are those from before our first change.
    /// </summary>
    internal static CanvasGroup Group(GameObject go)
    {
      var g = go.GetComponent<CanvasGroup>();
      if (g == null) return Add<CanvasGroup>(go);
      foreach (var kv in Groups) if (kv.group == g) return g;
      Groups.Add((g, g.alpha, g.interactable, g.blocksRaycasts));
      return g;
    }

    /// <summary>
    /// Must be called before the transform is reparented, since it reads the current parent and
    /// sibling index. A transform already recorded is ignored, so the earliest position wins.
    /// </summary>
    internal static void Moving(Transform t)
    {
      if (t == null) return;
      foreach (var m in Moved) if (m.child == t) return;
      // The RectLook is created already touched, so Restore writes the layout back after the move;
      // a plain Transform gets no Look.
      Moved.Add((t, t.parent, t.GetSiblingIndex(), t is RectTransform rt ? new RectLook(rt) { Touched = true } : (Look)null));
    }

    /// <summary>
    /// Already inactive objects are neither recorded nor changed.
    /// </summary>
    internal static void Hide(GameObject go)
    {
      if (go == null || !go.activeSelf) return;
      if (HiddenIds.Add(go.GetInstanceID())) Hidden.Add(go);
      go.SetActive(false);
    }

    /// <summary>
    /// Undo actions run after all Looks are restored, newest first.
    /// </summary>
    internal static void OnUndo(Action undo) => Undo.Add(undo);

    // A RectTransform we are about to write. The game owns the settings of its objects; we
    // keep a copy from the moment we touch them, and put those settings back.
    internal static void Touch(RectTransform rt)
    {
      // The first touch creates the snapshot and adds it to Looks. A rect already captured by Keep
      // reuses that snapshot, which then holds the state from before this session's changes.
      if (rt == null) return;
      if (!Rects.TryGetValue(rt.GetInstanceID(), out var look)) { Rects[rt.GetInstanceID()] = look = new RectLook(rt); Looks.Add(look); }
      // RectLook.ApplyTo does nothing unless Touched is set, so rects captured by Keep but never
      // written are left as they are.
      look.Touched = true;
    }

    /// <summary>
    /// Anything that is not a RectTransform becomes null and is ignored.
    /// </summary>
    internal static void Touch(Transform t) => Touch(t as RectTransform);

    // Remember the state of an object and of all of its children - as it is right now, before
    // this mod has changed anything in it.
    internal static void Keep(GameObject root) { if (root != null) Walk(root.transform); }
    internal static void Keep(Component root) { if (root != null) Walk(root.transform); }

    /// <summary>
    /// Captures one component, without its children. It skips components on our own objects and
    /// components already kept. Unlike Walk, it does not catch a failing Capture, so the exception
    /// reaches the caller.
    /// </summary>
    internal static void KeepOne(Component c)
    {
      if (c == null || MadeIds.Contains(c.gameObject.GetInstanceID()) || !Kept.Add(c.GetInstanceID())) return;
      Mark(c.gameObject);
      var look = Capture(c);
      if (look != null) { Looks.Add(look); ByComponent[c.GetInstanceID()] = look; }
    }

    // Each object gets a twin and the state of its components is remembered, then its children's.
    private static void Walk(Transform t)
    {
      // Our own objects and objects renamed for unloading are skipped together with their whole
      // subtree.
      if (MadeIds.Contains(t.gameObject.GetInstanceID()) || t.name == "JALVATOR_Unloaded") return;
      Mark(t.gameObject);
      Buffer.Clear();
      t.GetComponents(Buffer);
      foreach (var c in Buffer)
      {
        // A component already kept through another Keep or KeepOne call keeps its earlier, older
        // snapshot.
        if (c == null || !Kept.Add(c.GetInstanceID())) continue;
        Look look;
        try { look = Capture(c); }
        // A component we cannot remember goes unstyled rather than silently breaking the
        // remembering of its object's other components, and the object's children.
        catch (Exception e) { PerfectUIPlugin.Log.LogWarning("Revert: '" + c.name + "' (" + c.GetType().Name + ") not remembered: " + e.Message); continue; }
        if (look != null) { Looks.Add(look); ByComponent[c.GetInstanceID()] = look; }
      }
      // Recursion depth equals the depth of the hierarchy below t.
      for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
    }

    /// <summary>
    /// Picks a Look by the component's type; the first matching case wins. Image, TMP_Text and
    /// TMP_SubMeshUI are all Graphics, so they must stay before the Graphic case. Unlisted types
    /// return null and are not remembered.
    /// </summary>
    private static Look Capture(Component c)
    {
      switch (c)
      {
        // A RectTransform already in Rects, for example from Touch, yields null so it is not added
        // to Looks twice. A new one is stored untouched and is only restored if Touch later marks
        // it.
        case RectTransform rt: return Rects.ContainsKey(rt.GetInstanceID()) ? null : Rects[rt.GetInstanceID()] = new RectLook(rt);
        case Image i: return new ImageLook(i);
        case TMP_Text t: return new TextLook(t);
        case TMP_SubMeshUI _: return null;   // child of a text
        case Graphic g: return new GraphicLook(g);
        case Selectable s: return new SelectableLook(s);
        case Shadow sh: return new ShadowLook(sh);
        case ScrollRect sc: return new ScrollLook(sc);
        case LayoutElement l: return new LayoutLook(l);
        case Canvas cv: return new CanvasLook(cv);
        case ButtonTextColor b: return new ButtonTextLook(b);
        case LoadingIndicator l: return new LoadingLook(l);
        default: return null;
      }
    }

    // Everything remembered is put back the way the menu it was captured from left it. Our own
    // objects are destroyed, and the copies the game made of styled objects are swept.
    internal static void All()
    {
      // Each step runs under Try, so one failure does not stop the rest of the unload.
      int errors = 0;
      List<Copy> copies = null;
      // Copies are found first, while twins and sources are intact and the sources still show our
      // styling, which FindCopies snapshots.
      Try(ref errors, () => copies = FindCopies());
      // Moves are undone newest first, so nested moves unwind in order. The sibling index is
      // clamped to the last child: a recorded index of 5 under a parent that now has 3 children
      // becomes 2.
      for (int i = Moved.Count - 1; i >= 0; i--) Try(ref errors, () => { var m = Moved[i]; if (m.child == null || m.parent == null) return; m.child.SetParent(m.parent, false); m.child.SetSiblingIndex(Mathf.Min(m.sibling, m.parent.childCount - 1)); m.look?.Restore(); });
      foreach (var h in Hidden) if (h != null) Try(ref errors, () => h.SetActive(true));
      foreach (var g in Groups) if (g.group != null) Try(ref errors, () => { g.group.alpha = g.alpha; g.group.interactable = g.interactable; g.group.blocksRaycasts = g.blocks; });
      // Our objects are deactivated and renamed before anything is destroyed, so Walk and InOurs
      // treat them as ours for the rest of the frame.
      foreach (var o in Made) if (o != null) Try(ref errors, () => { if (o.activeSelf) o.SetActive(false); o.name = "JALVATOR_Unloaded"; });
      var assembly = typeof(Revert).Assembly;
      // MonoBehaviours from this assembly on our objects are removed at once, while the objects
      // themselves are only destroyed at the end of the frame.
      foreach (var o in Made)
        if (o != null)
          foreach (var mb in o.GetComponents<MonoBehaviour>())
            if (mb != null && mb.GetType().Assembly == assembly) Try(ref errors, () => UnityEngine.Object.DestroyImmediate(mb));
      foreach (var o in Made) if (o != null) UnityEngine.Object.Destroy(o);
      // Added components go newest first and before the Looks are restored.
      for (int i = Added.Count - 1; i >= 0; i--) if (Added[i] != null) Try(ref errors, () => UnityEngine.Object.DestroyImmediate(Added[i]));
      foreach (var l in Looks) Try(ref errors, l.Restore);
      for (int i = Undo.Count - 1; i >= 0; i--) Try(ref errors, Undo[i]);
      // If FindCopies failed, copies is null and an empty list is swept, so the twin, font and
      // Ours cleanup still runs.
      Try(ref errors, () => SweepCopies(copies ?? new List<Copy>()));
      Try(ref errors, ForeignFontCaches);
      // The count includes failures beyond the five that Try logs.
      if (errors > 0) PerfectUIPlugin.Log.LogWarning($"Revert: {errors} step(s) failed");
      // All records are cleared even after failed steps, so a later All starts from nothing.
      Made.Clear(); MadeIds.Clear(); Added.Clear(); Moved.Clear(); Hidden.Clear(); HiddenIds.Clear();
      Groups.Clear(); Looks.Clear(); Kept.Clear(); Undo.Clear(); Rects.Clear();
      TwinSources.Clear(); AddedTypes.Clear(); ByComponent.Clear();
    }

    // A failed step is counted and the first few are logged; the rest are still worth doing.
    private static int Try(ref int errors, Func<int> f)
    {
      // Used for steps that return a count, such as SweepCopies; a failure yields 0. The
      // post-increment logs only the first five failures.
      try { return f(); } catch (Exception e) { if (errors++ < 5) PerfectUIPlugin.Log.LogWarning("Revert: " + e.Message); return 0; }
    }

    private static void Try(ref int errors, Action a)
    {
      try { a(); } catch (Exception e) { if (errors++ < 5) PerfectUIPlugin.Log.LogWarning("Revert: " + e.Message); }
    }

    // Gives an original object a twin naming it by instance id. Any copy the game makes of the
    // object carries the twin along, still naming the original, which is how the copy is found.
    private static void Mark(GameObject go)
    {
      // Once only: a copy of a marked object already carries the twin of its source.
      if (go.GetComponent<Twin>() != null) return;
      // The twin stores the original's own instance id. Instantiate copies this serialized field,
      // so a copy's twin still names the original, and TwinSources maps that id back to it.
      int id = go.GetInstanceID();
      go.AddComponent<Twin>().Source = id;
      TwinSources[id] = go;
    }

    private static List<Copy> FindCopies()
    {
      var copies = new List<Copy>();
      // FindObjectsOfTypeAll also returns inactive objects and assets, so copies that are not
      // active in a scene are found too.
      foreach (var twin in Resources.FindObjectsOfTypeAll<Twin>())
      {
        if (twin == null) continue;
        var go = twin.gameObject;
        // A twin on its own object is an original, not a copy; one whose source is gone has
        // nothing to restore from.
        if (twin.Source == go.GetInstanceID() || !TwinSources.TryGetValue(twin.Source, out var source)
            || source == null) continue;

        var copy = new Copy { Go = go, Source = source };
        // Snapshots the source's current, styled state for each piece other than a plain
        // Transform, Twin or Ours. Snapshot is used so that rects already in Rects still get a
        // fresh RectLook.
        foreach (var c in source.GetComponents<Component>())
        {
          if (c == null || c is Transform && !(c is RectTransform) || c is Twin || c is Ours) continue;
          var look = Snapshot(c);
          if (look != null) copy.Styled.Add((c, look));
        }
        copies.Add(copy);
      }
      return copies;
    }

    /// <summary>
    /// One copy found at unload. Styled pairs each source component with its state as styled when
    /// the copy was found.
    /// </summary>
    private sealed class Copy
    {
      internal GameObject Go;
      internal GameObject Source;
      internal readonly List<(Component piece, Look styling)> Styled = new List<(Component, Look)>();
    }

    // The copies lose the components we added to their source, and every piece still styled the
    // way its source was is put back the way the source is now. Then every twin goes, text outside
    // our objects still set in a font of ours gets the game's font, and our objects are destroyed.
    // The pairs are kept for RestyleFormerCopies.
    private static int SweepCopies(List<Copy> copies)
    {
      int swept = 0;
      // The pairs are stored in a shared list under a fixed key. The list is cleared before
      // refilling so only this unload's pairs remain.
      var former = Carry.Shared<List<GameObject[]>>("formercopies");
      former.Clear();
      foreach (var copy in copies)
        if (copy.Go != null && copy.Source != null) former.Add(new[] { copy.Go, copy.Source });
      foreach (var copy in copies)
      {
        if (copy.Go == null || copy.Source == null) continue;
        // Components of any type we added to the source are removed from the copy.
        if (AddedTypes.TryGetValue(copy.Source.GetInstanceID(), out var types))
          foreach (var type in types)
          {
            var added = copy.Go.GetComponent(type);
            if (added != null) UnityEngine.Object.DestroyImmediate(added);
          }
        // Each match is taken out of this list, so two components of one type pair up in order:
        // the source's first Image with the copy's first Image, and so on.
        var now = new List<Component>(copy.Go.GetComponents<Component>());
        foreach (var (piece, styling) in copy.Styled)
        {
          if (piece == null) continue;
          Component mine = null;
          foreach (var t in now) if (t != null && t.GetType() == piece.GetType()) { mine = t; break; }
          if (mine == null) continue;
          now.Remove(mine);
          // This runs after the Looks are restored, so Snapshot(piece) holds the source's restored
          // state. UndoOn writes that state wherever the copy still shows the styled value and
          // that value differs from it.
          Snapshot(piece)?.UndoOn(mine, styling);
        }
        swept++;
      }
      // The second argument allows destroying twins on assets too, which FindObjectsOfTypeAll may
      // return.
      foreach (var twin in Resources.FindObjectsOfTypeAll<Twin>())
        if (twin != null) UnityEngine.Object.DestroyImmediate(twin, true);
      var vanilla = Fonts.Vanilla;
      if (vanilla != null)
        foreach (var text in Resources.FindObjectsOfTypeAll<TMP_Text>())
        {
          // Only text set in one of our fonts, recognised by its name prefix, is considered.
          if (text == null || text.font == null || !text.font.name.StartsWith("JALVATOR.PerfectUI")) continue;
          // Objects outside a valid scene, such as assets, and text inside our own hierarchy are
          // left alone.
          if (text.gameObject.scene.IsValid() && !InOurs(text.transform))
          {
            text.font = vanilla;
            text.fontSharedMaterial = vanilla.material;
          }
        }
      // Every remaining Ours is destroyed, including ones on objects not in Made.
      foreach (var ours in Resources.FindObjectsOfTypeAll<Ours>())
      {
        if (ours == null) continue;
        var go = ours.gameObject;
        if (go.activeSelf) go.SetActive(false);
        go.name = "JALVATOR_Unloaded";
        UnityEngine.Object.Destroy(go);
      }
      return swept;
    }

    // Another mod caches a font asset in a static field; it is cleared so that it does not keep
    // one of ours.
    internal static void ForeignFontCaches()
    {
      // Looks the field up by reflection; it is static, so SetValue takes a null target. If the
      // type is not loaded, or the field is missing or has another type, nothing is changed.
      var cachedFont = AccessTools.TypeByName("ComfortMe.HudUi")?.GetField("cachedFont",
        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
        | System.Reflection.BindingFlags.NonPublic);
      if (cachedFont != null && cachedFont.FieldType == typeof(TMP_FontAsset)) cachedFont.SetValue(null, null);
    }

    // The copies the last unload put back get their source's styling again where they still
    // show the state it was remembered with, and get their twin back.
    internal static void RestyleFormerCopies()
    {
      // Get returns null when no unload has stored pairs.
      var found = Carry.Get<List<GameObject[]>>("formercopies");
      if (found == null) return;
      int restyled = 0;
      foreach (var ends in found)
      {
        var go = ends[0];
        var source = ends[1];
        if (go == null || source == null) continue;
        var now = new List<Component>(go.GetComponents<Component>());
        foreach (var c in source.GetComponents<Component>())
        {
          if (c == null || c is Transform && !(c is RectTransform) || c is Twin || c is Ours) continue;
          // Only a piece whose state was remembered has styling of ours to bring back.
          Look styling;
          // Only components captured since the last All cleared these dictionaries are found, so
          // the Keep and Touch calls for the source must come first. Anything else on the source
          // is skipped.
          if (!ByComponent.TryGetValue(c.GetInstanceID(), out styling))
            if (!(c is RectTransform rect && Rects.TryGetValue(rect.GetInstanceID(), out var anchors))) continue;
            else styling = anchors;
          // The first component of the same type on the copy stands for this one.
          Component mine = null;
          foreach (var t in now) if (t != null && t.GetType() == c.GetType()) { mine = t; break; }
          if (mine == null) continue;
          now.Remove(mine);
          // The roles are reversed here. The source's current state is the target value, and the
          // remembered original is what the copy must still show. So a copy that still has the
          // original value receives the source's styled value, but only where the styled value
          // differs from the original.
          Snapshot(c)?.UndoOn(mine, styling);
        }
        // The twin is restored, naming the source, so the next unload finds this object as a copy
        // again.
        var twin = go.GetComponent<Twin>() ?? go.AddComponent<Twin>();
        twin.Source = source.GetInstanceID();
        restyled++;
      }
      // Clearing prevents the same pairs from being restyled a second time.
      found.Clear();
    }

    /// <summary>
    /// RectTransforms always get a fresh, touched RectLook, because Capture would return null for
    /// one already in Rects.
    /// </summary>
    private static Look Snapshot(Component c) => c is RectTransform rt ? new RectLook(rt) { Touched = true } : Capture(c);

    // Axes the game changed since the copy was styled are left as the game has them now; the
    // rest are what the copy was styled with, which is what the menu it is left from shows.
    private static bool Axes(Vector2 now, Vector2 ours, Vector2 vanilla, out Vector2 result)
    {
      // Per axis, the vanilla value is written only if the copy still has our value and ours
      // differs from vanilla. For example, with now (10,5), ours (10,7) and vanilla (0,7), x
      // becomes 0 but y stays 5 because the game changed it; the result (0,5) is returned as true.
      result = now;
      if (Was(now.x, ours.x, vanilla.x)) result.x = vanilla.x;
      if (Was(now.y, ours.y, vanilla.y)) result.y = vanilla.y;
      return result != now;
    }

    /// <summary>
    /// If our value equals vanilla there is nothing to undo, so false is returned even when now
    /// matches.
    /// </summary>
    private static bool Was<T>(T now, T ours, T vanilla) => EqualityComparer<T>.Default.Equals(now, ours)
                                                            && !EqualityComparer<T>.Default.Equals(ours, vanilla);

    /// <summary>
    /// Marks objects made through Own, so they can be recognised after Made is cleared.
    /// </summary>
    internal sealed class Ours : MonoBehaviour { }

    /// <summary>
    /// Source is a public serialized field, which is what lets it travel into instantiated copies.
    /// </summary>
    internal sealed class Twin : MonoBehaviour
    {
      public int Source;
    }

    // The remembered state of one component. ApplyTo puts it back outright; UndoOn puts it back
    // on a copy only where the copy still shows what "ours" remembered.
    private abstract class Look
    {
      protected abstract Component Target { get; }
      internal abstract void ApplyTo(Component target);
      internal abstract void UndoOn(Component target, Look ours);
      /// <summary>
      /// A destroyed target compares equal to null in Unity, so its restore is skipped.
      /// </summary>
      internal void Restore() { if (Target != null) ApplyTo(Target); }
    }

    /// <summary>
    /// Snapshot of a RectTransform's anchors, pivot, position, size, scale and rotation.
    /// </summary>
    private sealed class RectLook : Look
    {
      private readonly RectTransform _t;
      private readonly Vector2 _min, _max, _pivot, _pos, _size;
      private readonly Vector3 _scale;
      private readonly Quaternion _rotation;
      internal bool Touched;

      protected override Component Target => _t;

      internal RectLook(RectTransform t)
      {
        _t = t;
        _min = t.anchorMin; _max = t.anchorMax; _pivot = t.pivot;
        _pos = t.anchoredPosition; _size = t.sizeDelta;
        _scale = t.localScale; _rotation = t.localRotation;
      }

      internal override void ApplyTo(Component target)
      {
        // Untouched snapshots, which Keep captured but nothing wrote, are never applied.
        if (!(target is RectTransform a) || !Touched) return;
        if (a.anchorMin != _min) a.anchorMin = _min;
        if (a.anchorMax != _max) a.anchorMax = _max;
        if (a.pivot != _pivot) a.pivot = _pivot;
        if (a.anchoredPosition != _pos) a.anchoredPosition = _pos;
        if (a.sizeDelta != _size) a.sizeDelta = _size;
        if (a.localScale != _scale) a.localScale = _scale;
        if (a.localRotation != _rotation) a.localRotation = _rotation;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        // Vector2 values are compared per axis through Axes; scale and rotation are compared as a
        // whole.
        if (!(target is RectTransform a) || !(ours is RectLook b)) return;
        if (Axes(a.anchorMin, b._min, _min, out var v)) a.anchorMin = v;
        if (Axes(a.anchorMax, b._max, _max, out v)) a.anchorMax = v;
        if (Axes(a.pivot, b._pivot, _pivot, out v)) a.pivot = v;
        if (Axes(a.anchoredPosition, b._pos, _pos, out v)) a.anchoredPosition = v;
        if (Axes(a.sizeDelta, b._size, _size, out v)) a.sizeDelta = v;
        if (Was(a.localScale, b._scale, _scale)) a.localScale = _scale;
        if (Was(a.localRotation, b._rotation, _rotation)) a.localRotation = _rotation;
      }
    }

    /// <summary>
    /// Snapshot of a Graphic's color and raycastTarget; also the base of ImageLook.
    /// </summary>
    private class GraphicLook : Look
    {
      private readonly Graphic _g;
      private readonly Color _color;
      private readonly bool _raycast;

      protected override Component Target => _g;

      internal GraphicLook(Graphic g)
      {
        _g = g;
        _color = g.color;
        _raycast = g.raycastTarget;
      }

      internal override void ApplyTo(Component target)
      {
        if (!(target is Graphic a)) return;
        if (a.color != _color) a.color = _color;
        if (a.raycastTarget != _raycast) a.raycastTarget = _raycast;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (!(target is Graphic a) || !(ours is GraphicLook b)) return;
        if (Was(a.color, b._color, _color)) a.color = _color;
        if (Was(a.raycastTarget, b._raycast, _raycast)) a.raycastTarget = _raycast;
      }
    }

    /// <summary>
    /// Adds the Image's material, sprite, type, preserveAspect and pixelsPerUnitMultiplier to the
    /// Graphic state.
    /// </summary>
    private sealed class ImageLook : GraphicLook
    {
      private readonly Material _material;
      private readonly Sprite _sprite;
      private readonly Image.Type _type;
      private readonly bool _preserve;
      private readonly float _ppu;

      internal ImageLook(Image i) : base(i)
      {
        _material = i.material;
        _sprite = i.sprite;
        _type = i.type;
        _preserve = i.preserveAspect;
        _ppu = i.pixelsPerUnitMultiplier;
      }

      internal override void ApplyTo(Component target)
      {
        if (!(target is Image a)) return;
        base.ApplyTo(a);
        if (a.material != _material) a.material = _material;
        // Only a sprite of ours is swapped back; one the game has set since stays.
        if (a.sprite != _sprite && IsOurs(a.sprite)) a.sprite = _sprite;
        if (a.type != _type) a.type = _type;
        if (a.preserveAspect != _preserve) a.preserveAspect = _preserve;
        // Compares approximately, so float noise does not cause a write.
        if (!Mathf.Approximately(a.pixelsPerUnitMultiplier, _ppu)) a.pixelsPerUnitMultiplier = _ppu;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (!(target is Image a) || !(ours is ImageLook b)) return;
        base.UndoOn(a, b);
        if (Was(a.material, b._material, _material)) a.material = _material;
        if (Was(a.sprite, b._sprite, _sprite)) a.sprite = _sprite;
        if (Was(a.type, b._type, _type)) a.type = _type;
        if (Was(a.preserveAspect, b._preserve, _preserve)) a.preserveAspect = _preserve;
        if (Was(a.pixelsPerUnitMultiplier, b._ppu, _ppu)) a.pixelsPerUnitMultiplier = _ppu;
      }

      /// <summary>
      /// Recognises a sprite by its name prefixes or through Skin; a null sprite is never ours.
      /// </summary>
      private static bool IsOurs(Sprite s) =>
        s != null && (s.name.StartsWith("JALVATOR") || s.name.StartsWith("PUI.") || Skin.IsSkinSprite(s.name));
    }

    /// <summary>
    /// Snapshot of a TMP text's font, material, sizing, spacing, layout, color and margin.
    /// </summary>
    private sealed class TextLook : Look
    {
      private readonly TMP_Text _t;
      private readonly TMP_FontAsset _font;
      private readonly Material _material;
      private readonly FontStyles _style;
      private readonly bool _auto;
      private readonly float _size, _min, _max, _chars, _lines, _words;
      private readonly TextAlignmentOptions _align;
      private readonly TextWrappingModes _wrap;
      private readonly TextOverflowModes _overflow;
      private readonly Color _color;
      private readonly bool _raycast;
      private readonly Vector4 _margin;

      protected override Component Target => _t;

      internal TextLook(TMP_Text t)
      {
        _t = t;
        _font = t.font;
        _material = t.fontSharedMaterial;
        _style = t.fontStyle;
        _auto = t.enableAutoSizing;
        _size = t.fontSize;
        _min = t.fontSizeMin;
        _max = t.fontSizeMax;
        _chars = t.characterSpacing;
        _lines = t.lineSpacing;
        _words = t.wordSpacing;
        _align = t.alignment;
        _wrap = t.textWrappingMode;
        _overflow = t.overflowMode;
        _color = t.color;
        _raycast = t.raycastTarget;
        _margin = t.margin;
      }

      internal override void ApplyTo(Component target)
      {
        if (!(target is TMP_Text a)) return;
        if (a.font != _font) a.font = _font;
        if (a.fontSharedMaterial != _material) a.fontSharedMaterial = _material;
        if (a.fontStyle != _style) a.fontStyle = _style;
        if (a.enableAutoSizing != _auto) a.enableAutoSizing = _auto;
        if (a.fontSizeMin != _min) a.fontSizeMin = _min;
        if (a.fontSizeMax != _max) a.fontSizeMax = _max;
        if (a.fontSize != _size) a.fontSize = _size;
        if (a.characterSpacing != _chars) a.characterSpacing = _chars;
        if (a.lineSpacing != _lines) a.lineSpacing = _lines;
        if (a.wordSpacing != _words) a.wordSpacing = _words;
        if (a.alignment != _align) a.alignment = _align;
        if (a.textWrappingMode != _wrap) a.textWrappingMode = _wrap;
        if (a.overflowMode != _overflow) a.overflowMode = _overflow;
        if (a.color != _color) a.color = _color;
        if (a.raycastTarget != _raycast) a.raycastTarget = _raycast;
        if (a.margin != _margin) a.margin = _margin;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (!(target is TMP_Text a) || !(ours is TextLook b)) return;
        // A font change also resets the material, since the shared material goes with the font.
        // Otherwise only a changed material is put back.
        if (Was(a.font, b._font, _font)) { a.font = _font; a.fontSharedMaterial = _material; }
        else if (Was(a.fontSharedMaterial, b._material, _material)) a.fontSharedMaterial = _material;
        if (Was(a.fontStyle, b._style, _style)) a.fontStyle = _style;
        if (Was(a.enableAutoSizing, b._auto, _auto)) a.enableAutoSizing = _auto;
        if (Was(a.fontSizeMin, b._min, _min)) a.fontSizeMin = _min;
        if (Was(a.fontSizeMax, b._max, _max)) a.fontSizeMax = _max;
        // With auto sizing on, TMP computes fontSize itself, so it is not written.
        if (!a.enableAutoSizing && Was(a.fontSize, b._size, _size)) a.fontSize = _size;
        if (Was(a.characterSpacing, b._chars, _chars)) a.characterSpacing = _chars;
        if (Was(a.lineSpacing, b._lines, _lines)) a.lineSpacing = _lines;
        if (Was(a.wordSpacing, b._words, _words)) a.wordSpacing = _words;
        if (Was(a.alignment, b._align, _align)) a.alignment = _align;
        if (Was(a.textWrappingMode, b._wrap, _wrap)) a.textWrappingMode = _wrap;
        if (Was(a.overflowMode, b._overflow, _overflow)) a.overflowMode = _overflow;
        if (Was(a.color, b._color, _color)) a.color = _color;
        if (Was(a.raycastTarget, b._raycast, _raycast)) a.raycastTarget = _raycast;
        if (Was(a.margin, b._margin, _margin)) a.margin = _margin;
      }
    }

    /// <summary>
    /// Snapshot of a Selectable's transition, colors, sprite state and target graphic.
    /// </summary>
    private sealed class SelectableLook : Look
    {
      private readonly Selectable _s;
      private readonly Selectable.Transition _transition;
      private readonly ColorBlock _colors;
      private readonly SpriteState _sprites;
      private readonly Graphic _target;

      protected override Component Target => _s;

      internal SelectableLook(Selectable s)
      {
        _s = s;
        _transition = s.transition;
        _colors = s.colors;
        _sprites = s.spriteState;
        _target = s.targetGraphic;
      }

      internal override void ApplyTo(Component target)
      {
        if (!(target is Selectable a)) return;
        if (a.transition != _transition) a.transition = _transition;
        if (a.colors != _colors) a.colors = _colors;
        if (!a.spriteState.Equals(_sprites)) a.spriteState = _sprites;
        if (a.targetGraphic != _target) a.targetGraphic = _target;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        // targetGraphic is left as is on copies, because the remembered reference points at the
        // source's graphic, not the copy's.
        if (!(target is Selectable a) || !(ours is SelectableLook b)) return;
        if (Was(a.transition, b._transition, _transition)) a.transition = _transition;
        if (Was(a.colors, b._colors, _colors)) a.colors = _colors;
        if (Was(a.spriteState, b._sprites, _sprites)) a.spriteState = _sprites;
      }
    }

    /// <summary>
    /// Only the enabled flag is kept. This also covers Outline, which derives from Shadow.
    /// </summary>
    private sealed class ShadowLook : Look
    {
      private readonly Shadow _s;
      private readonly bool _enabled;

      protected override Component Target => _s;

      internal ShadowLook(Shadow s)
      {
        _s = s;
        _enabled = s.enabled;
      }

      internal override void ApplyTo(Component target)
      {
        if (target is Shadow a && a.enabled != _enabled) a.enabled = _enabled;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (target is Shadow a && ours is ShadowLook b && Was(a.enabled, b._enabled, _enabled)) a.enabled = _enabled;
      }
    }

    /// <summary>
    /// Only the scroll sensitivity is kept; ApplyTo writes it unconditionally.
    /// </summary>
    private sealed class ScrollLook : Look
    {
      private readonly ScrollRect _s;
      private readonly float _sensitivity;

      protected override Component Target => _s;

      internal ScrollLook(ScrollRect s)
      {
        _s = s;
        _sensitivity = s.scrollSensitivity;
      }

      internal override void ApplyTo(Component target)
      {
        if (target is ScrollRect a) a.scrollSensitivity = _sensitivity;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (target is ScrollRect a && ours is ScrollLook b && Was(a.scrollSensitivity, b._sensitivity, _sensitivity))
          a.scrollSensitivity = _sensitivity;
      }
    }

    /// <summary>
    /// The layout properties are kept and, in ApplyTo, all written back without comparison.
    /// </summary>
    private sealed class LayoutLook : Look
    {
      private readonly LayoutElement _l;
      private readonly bool _ignore;
      private readonly float _minW, _minH, _prefW, _prefH, _flexW, _flexH;

      protected override Component Target => _l;

      internal LayoutLook(LayoutElement l)
      {
        _l = l;
        _ignore = l.ignoreLayout;
        _minW = l.minWidth;
        _minH = l.minHeight;
        _prefW = l.preferredWidth;
        _prefH = l.preferredHeight;
        _flexW = l.flexibleWidth;
        _flexH = l.flexibleHeight;
      }

      internal override void ApplyTo(Component target)
      {
        if (!(target is LayoutElement a)) return;
        a.ignoreLayout = _ignore;
        a.minWidth = _minW;
        a.minHeight = _minH;
        a.preferredWidth = _prefW;
        a.preferredHeight = _prefH;
        a.flexibleWidth = _flexW;
        a.flexibleHeight = _flexH;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (!(target is LayoutElement a) || !(ours is LayoutLook b)) return;
        if (Was(a.ignoreLayout, b._ignore, _ignore)) a.ignoreLayout = _ignore;
        if (Was(a.minWidth, b._minW, _minW)) a.minWidth = _minW;
        if (Was(a.minHeight, b._minH, _minH)) a.minHeight = _minH;
        if (Was(a.preferredWidth, b._prefW, _prefW)) a.preferredWidth = _prefW;
        if (Was(a.preferredHeight, b._prefH, _prefH)) a.preferredHeight = _prefH;
        if (Was(a.flexibleWidth, b._flexW, _flexW)) a.flexibleWidth = _flexW;
        if (Was(a.flexibleHeight, b._flexH, _flexH)) a.flexibleHeight = _flexH;
      }
    }

    /// <summary>
    /// Snapshot of a Canvas's sorting override and sorting order.
    /// </summary>
    private sealed class CanvasLook : Look
    {
      private readonly Canvas _c;
      private readonly bool _override;
      private readonly int _order;

      protected override Component Target => _c;

      internal CanvasLook(Canvas c)
      {
        _c = c;
        _override = c.overrideSorting;
        _order = c.sortingOrder;
      }

      internal override void ApplyTo(Component target)
      {
        if (!(target is Canvas a)) return;
        if (a.overrideSorting != _override) a.overrideSorting = _override;
        if (a.sortingOrder != _order) a.sortingOrder = _order;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (!(target is Canvas a) || !(ours is CanvasLook b)) return;
        if (Was(a.overrideSorting, b._override, _override)) a.overrideSorting = _override;
        if (Was(a.sortingOrder, b._order, _order)) a.sortingOrder = _order;
      }
    }

    /// <summary>
    /// The three colors the game component holds for its button text, written back in full by
    /// ApplyTo.
    /// </summary>
    private sealed class ButtonTextLook : Look
    {
      private readonly ButtonTextColor _b;
      private readonly Color _default, _mesh, _disabled;

      protected override Component Target => _b;

      internal ButtonTextLook(ButtonTextColor b)
      {
        _b = b;
        _default = b.m_defaultColor;
        _mesh = b.m_defaultMeshColor;
        _disabled = b.m_disabledColor;
      }

      internal override void ApplyTo(Component target)
      {
        if (!(target is ButtonTextColor a)) return;
        a.m_defaultColor = _default;
        a.m_defaultMeshColor = _mesh;
        a.m_disabledColor = _disabled;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (!(target is ButtonTextColor a) || !(ours is ButtonTextLook b)) return;
        if (Was(a.m_defaultColor, b._default, _default)) a.m_defaultColor = _default;
        if (Was(a.m_defaultMeshColor, b._mesh, _mesh)) a.m_defaultMeshColor = _mesh;
        if (Was(a.m_disabledColor, b._disabled, _disabled)) a.m_disabledColor = _disabled;
      }
    }

    /// <summary>
    /// The three original colors held by the loading indicator, written back in full by ApplyTo.
    /// </summary>
    private sealed class LoadingLook : Look
    {
      private readonly LoadingIndicator _l;
      private readonly Color _spinner, _progress, _text;

      protected override Component Target => _l;

      internal LoadingLook(LoadingIndicator l)
      {
        _l = l;
        _spinner = l.m_spinnerOriginalColor;
        _progress = l.m_progressIndicatorOriginalColor;
        _text = l.m_textOriginalColor;
      }

      internal override void ApplyTo(Component target)
      {
        if (!(target is LoadingIndicator a)) return;
        a.m_spinnerOriginalColor = _spinner;
        a.m_progressIndicatorOriginalColor = _progress;
        a.m_textOriginalColor = _text;
      }

      internal override void UndoOn(Component target, Look ours)
      {
        if (!(target is LoadingIndicator a) || !(ours is LoadingLook b)) return;
        if (Was(a.m_spinnerOriginalColor, b._spinner, _spinner)) a.m_spinnerOriginalColor = _spinner;
        if (Was(a.m_progressIndicatorOriginalColor, b._progress, _progress)) a.m_progressIndicatorOriginalColor = _progress;
        if (Was(a.m_textOriginalColor, b._text, _text)) a.m_textOriginalColor = _text;
      }
    }
  }
}
