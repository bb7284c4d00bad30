using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALVATOR.Tests
{
    // The game stand-in started once, with every plug-in loaded through the chainloader from the plugins folder,
    // as the example does.
    public static class Game
    {
        private static bool s_started;

        public static void Start()
        {
            if (s_started) return;
            s_started = true;
            string root = Path.Combine(Path.GetTempPath(), "jalvator-tests-" + Environment.ProcessId);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Paths.SetRoot(root);
            // A player coming from an older version still has the retired VerticalOffset in the file.
            File.WriteAllText(Cfg("jalvator.valheim.chestitemshoverdisplay"), "[Display]\n\nVerticalOffset = 120\n");
            foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                string name = Path.GetFileName(dll);
                if (name == "JALVATOR.Tests.dll" || !(name.StartsWith("JALVATOR.") || name == "Jotunn.dll" || name.StartsWith("Mods."))) continue;
                Assembly.Load(AssemblyName.GetAssemblyName(dll));
                File.Copy(dll, Path.Combine(Paths.PluginPath, Path.GetFileName(dll)), true);
            }
            GameStandIn.Start();
            Chainloader.Start();
            GameStandIn.Frame();
        }

        // A key held for one frame and let go, as a player taps it; the frames after the release run too.
        public static void Press(KeyCode key, int frames = 1)
        {
            Input.SetKey(key, true);
            GameStandIn.Frame();
            Input.SetKey(key, false);
            GameStandIn.Frame(frames);
        }

        // A pointer click on the target, delivered as the event system does (down, up, click), then a frame.
        public static void Click(Component target, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clicks = 1)
        {
            var e = new PointerEventData(EventSystem.current) { button = button, clickCount = clicks };
            ExecuteEvents.Execute(target.gameObject, e, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(target.gameObject, e, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(target.gameObject, e, ExecuteEvents.pointerClickHandler);
            GameStandIn.Frame();
        }

        // A drag from the source released on the target, delivered as the event system does (begin drag on the
        // source, drop on the target, end drag on the source), then a frame.
        public static void Drag(Component source, Component target)
        {
            var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, dragging = true };
            ExecuteEvents.Execute(source.gameObject, e, ExecuteEvents.beginDragHandler);
            ExecuteEvents.Execute(target.gameObject, e, ExecuteEvents.dropHandler);
            ExecuteEvents.Execute(source.gameObject, e, ExecuteEvents.endDragHandler);
            GameStandIn.Frame();
        }

        // An item of the catalogue put into the local player's inventory at a cell.
        public static ItemDrop.ItemData Give(string prefab, int x, int y, int stack = 1)
        {
            ItemDrop.ItemData item = GameStandIn.CreateItem(prefab, stack);
            Assert.True(Player.m_localPlayer.GetInventory().AddItem(item, stack, x, y));
            return item;
        }

        // The inventory opened without a container, as the player's key does.
        public static void Open()
        {
            InventoryGui.instance.Show(null);
            GameStandIn.Frame();
        }

        public static InventoryElement Cell(InventoryGrid grid, int x, int y) => grid.m_elements.FirstOrDefault(e => e.m_pos.x == x && e.m_pos.y == y);

        public static string Cfg(string guid) => Path.Combine(Paths.ConfigPath, guid + ".cfg");

        public static BaseUnityPlugin Plugin(string guid) => Chainloader.PluginInfos[guid].Instance;

        // Writes a setting into the plug-in's .cfg file, as a player edits it, and has the plug-in read the file
        // again; disposing writes the old value back.
        public static IDisposable Setting(string guid, string section, string key, string value)
        {
            string old = Read(guid, section, key);
            Write(guid, section, key, value);
            return new Restore(() => Write(guid, section, key, old));
        }

        public static string Read(string guid, string section, string key)
        {
            Match m = Regex.Match(File.ReadAllText(Cfg(guid)), $@"\[{Regex.Escape(section)}\][^\[]*?^{Regex.Escape(key)} = (.*)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.TrimEnd('\r') : null;
        }

        private static void Write(string guid, string section, string key, string value)
        {
            string text = File.ReadAllText(Cfg(guid));
            var line = new Regex($@"(\[{Regex.Escape(section)}\][^\[]*?^){Regex.Escape(key)} = .*$", RegexOptions.Multiline);
            text = line.IsMatch(text) ? line.Replace(text, m => m.Groups[1].Value + key + " = " + value, 1) : text + $"\n[{section}]\n{key} = {value}\n";
            File.WriteAllText(Cfg(guid), text);
            Plugin(guid).Config.Reload();
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }
}
