using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Gui
{
    /// <summary>
    /// Marks over registered structures, drawn in their settlement's colour just above each structure.
    ///
    /// Only settlements this player may manage are marked. Off by default; Toggle turns the marks on or off
    /// for the session. One mark per structure.
    /// </summary>
    internal sealed class RegisteredMarks : MonoBehaviour
    {
        internal const string MarkName = "jalnolor.registeredmark";
        private const float ScanSeconds = 0.5f;
        private const float Clearance  = 0.5f;
        private const float Size       = 0.3f;

        /// <summary>Show every registered structure's mark, or none of them.</summary>
        internal static bool Showing { get; private set; }

        private readonly Dictionary<ZDOID, GameObject> _marks = new Dictionary<ZDOID, GameObject>();
        private readonly List<ZDOID> _gone = new List<ZDOID>();
        private float _nextScan;

        internal static void Register(GameObject host)
        {
            host.AddComponent<RegisteredMarks>();
        }

        /// <summary>Turns the marks on or off for this session, and says so as feedback.</summary>
        internal static void Toggle()
        {
            Showing = !Showing;
            Report.Say(Showing ? "Registered marks and villager names on." : "Registered marks and villager names off.");
        }

        private void Update()
        {
            // Scans twice a second rather than every frame; turning marks off takes effect at the
            // next scan.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + ScanSeconds;

            if (!Showing)
            {
                // Passing null removes every mark.
                if (_marks.Count > 0) Sweep(null);
                return;
            }

            var present = new HashSet<ZDOID>();
            foreach (var colony in Colony.Instances)
            {
                // Settlements the player may not manage are skipped, so any marks they had go at
                // the sweep.
                if (colony == null || !Access.CanManage(colony.State)) continue;

                var tint = SettlementPins.Tint(colony.State.Name);
                foreach (var structure in colony.State.GetStructures())
                {
                    var go = Records.Instance(structure.Id);
                    // Structures with no loaded instance are left out of present, so their marks
                    // are dropped.
                    if (go == null) continue;
                    present.Add(structure.Id);

                    GameObject mark;
                    // A mark whose object was destroyed compares equal to null and is rebuilt.
                    if (_marks.TryGetValue(structure.Id, out mark) && mark != null) continue;

                    mark = Build(go, tint);
                    // If no icon is available nothing is stored, and the build is tried again next
                    // scan.
                    if (mark != null) _marks[structure.Id] = mark;
                }
            }
            Sweep(present);
        }

        /// <summary>Drops marks for structures that are gone or no longer ours.</summary>
        private void Sweep(HashSet<ZDOID> keep)
        {
            // Keys are collected first because removing from the dictionary while enumerating it
            // would throw.
            _gone.Clear();
            foreach (var pair in _marks)
                if (keep == null || !keep.Contains(pair.Key)) _gone.Add(pair.Key);
            foreach (var id in _gone)
            {
                // Destroy is skipped when the mark is already gone with its structure; the entry
                // is removed either way.
                if (_marks[id] != null) Destroy(_marks[id]);
                _marks.Remove(id);
            }
        }

        private static GameObject Build(GameObject structure, Color tint)
        {
            var icon = StructureIcon();
            if (icon == null) return null;

            // Without a collider the mark sits 2 units up; with one, just above its top, e.g. top
            // 3.2 above the pivot gives 3.7 with the clearance.
            var top = 2f;
            Collider col;
            if (structure.TryGetComponent(out col)) top = col.bounds.max.y - structure.transform.position.y;

            var plate = new GameObject(MarkName, typeof(RectTransform));
            // Parented to the structure so it moves and dies with it; false keeps the local
            // position as set.
            plate.transform.SetParent(structure.transform, false);
            plate.transform.localPosition = new Vector3(0f, top + Clearance, 0f);

            var rect = (RectTransform)plate.transform;
            rect.sizeDelta = new Vector2(Size, Size);

            var canvas = plate.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            var image = plate.AddComponent<Image>();
            image.sprite = icon;
            image.color = tint;
            // Not a raycast target, so the mark never catches pointer clicks.
            image.raycastTarget = false;

            plate.AddComponent<PartyMark.Face>();

            return plate;
        }

        /// <summary>The map's fourth pin icon, used as the art for every mark.</summary>
        private static Sprite StructureIcon()
        {
            var icons = Minimap.instance?.m_icons;
            if (icons == null) return null;
            foreach (var icon in icons)
                if (icon.m_name == Minimap.PinType.Icon3) return icon.m_icon;
            return null;
        }
    }
}
