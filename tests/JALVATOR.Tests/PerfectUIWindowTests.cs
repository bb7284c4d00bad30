using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Xunit.Abstractions;

namespace JALVATOR.Tests
{
    public class PerfectUIWindowTests : IDisposable
    {
        private readonly ITestOutputHelper _out;
        public PerfectUIWindowTests(ITestOutputHelper o) { _out = o; Game.Start(); }
        public void Dispose() { }

        private void Dump(Transform t, string pad = "")
        {
            var txt = t.GetComponent<TMP_Text>();
            _out.WriteLine(pad + t.name + (t.gameObject.activeSelf ? "" : " (off)") + (txt != null ? " '" + txt.text + "'" : ""));
            foreach (Transform c in t) Dump(c, pad + "  ");
        }

        [Fact]
        public void Explore()
        {
            Player p = Player.m_localPlayer;
            p.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 20;
            p.GetSkills().GetSkill(Skills.SkillType.Run).m_level = 5;
            InventoryGui.instance.m_skillsDialog.Setup(p);
            GameStandIn.Frame();
            Dump(InventoryGui.instance.m_skillsDialog.transform);
        }
    }
}
