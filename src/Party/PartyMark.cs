/*
 * Runs client-side on the local player's machine. Every quarter second it checks each villager for
 * membership in the local player's party, and it builds or destroys a world-space UI flag as a
 * child of that villager. The flag uses the minimap's player sprite and is recoloured from the
 * party's roles through BandLook and Colour. The nested Face component makes the flag face the
 * camera and bob each frame. _marks maps villagers to their flags and is pruned of destroyed
 * villagers after each scan.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Party
{
    /// <summary>
    /// Puts a small flag above every villager in the local player's party,
    /// tinted by the role the party shows.
    /// </summary>
    internal sealed class PartyMark : MonoBehaviour
    {
        internal const string MarkName = "jalnolor.partymark";

        /// <summary>
        /// The gold used for any Showing value that Colour does not list, including the Nothing
        /// value that new flags start with.
        /// </summary>
        private static readonly Color Tint = new Color(1f, 0.85f, 0.3f);

        /// <summary>
        /// Maps the Runner, Gleaner and Porter values to their own colours and every other value to
        /// Tint.
        /// </summary>
        internal static Color Colour(Showing showing)
        {
            switch (showing)
            {
                case Showing.Runner:
                    return new Color(0.45f, 0.8f, 1f);
                case Showing.Gleaner:
                    return new Color(0.6f, 1f, 0.45f);
                case Showing.Porter:
                    return new Color(0.85f, 0.65f, 1f);
                default:
                    return Tint;
            }
        }
        private const float ScanSeconds = .25f;

        /// <summary>
        /// How far over the villager's head the flag stands, in metres.
        /// </summary>
        private const float Clearance = .45f;

        /// <summary>
        /// How big the flag is in world space, in metres.
        /// </summary>
        private const float Size = .35f;

        /// <summary>
        /// Flags are children of their villagers, so destroying a villager destroys its flag; Prune
        /// only drops the dead dictionary keys.
        /// </summary>
        private readonly Dictionary<Villager, GameObject> _marks = new Dictionary<Villager, GameObject>();
        private readonly List<Villager> _stale = new List<Villager>();
        private float _nextScan;

        internal static void Register(GameObject host) => host.AddComponent<PartyMark>();

        private void Update()
        {
            if (Time.time < _nextScan) { return; }
            _nextScan = Time.time + ScanSeconds;

            Player player = Player.m_localPlayer;
            // With no local player, the ID is 0, so no villager is wanted and every existing flag
            // is destroyed on the next scan.
            long playerId = player == null ? 0 : player.GetPlayerID();

            foreach (Villager villager in Villager.Instances)
            {
                if (villager == null) { continue; }

                VillagerState state = villager.State;
                bool wanted = playerId != 0 && state.IsValid
                    && state.PartyOwner == playerId;

                // A dictionary entry whose flag has been destroyed counts as missing, so it is
                // rebuilt and overwritten.
                bool have = _marks.TryGetValue(villager, out GameObject flag)
                    && flag != null;

                if (wanted && !have)
                {
                    // Build returns null while the minimap icon is unavailable; nothing is stored,
                    // so the next scan tries again.
                    flag = Build(villager);
                    if (flag != null) { _marks[villager] = flag; }
                    have = flag != null;
                }
                else if (!wanted && have)
                {
                    UnityEngine.Object.Destroy(flag);
                    _marks.Remove(villager);
                    have = false;
                }

                // Painted for their roles.
                if (have && flag.TryGetComponent(out Image image))
                {
                    Color want = Colour(BandLook.Of(state.PartyRoles));
                    // The colour is assigned only when it differs from the current one, which
                    // avoids dirtying the UI on every scan.
                    if (image.color != want) { image.color = want; }
                }
            }

            Prune();
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so their keys are collected first and
        /// then removed, since removing during enumeration would throw.
        /// </summary>
        private void Prune()
        {
            _stale.Clear();
            foreach (var kv in _marks)
            {
                // Destroyed villagers take their flag with them.
                if (kv.Key == null) { _stale.Add(kv.Key); }
            }
            foreach (Villager villager in _stale) { _marks.Remove(villager); }
        }

        private static GameObject Build(Villager villager)
        {
            Sprite icon = PlayerIcon();
            if (icon == null) { return null; }

            // The flag sits Clearance above the villager's height, or above 2 m when the villager
            // has no Character: 2.45 m in that fallback case.
            float height = villager.TryGetComponent(out Character creature)
                ? creature.GetHeight() : 2f;

            GameObject flag = new GameObject(
                MarkName, typeof(RectTransform));
            flag.transform.SetParent(villager.transform, false);
            flag.transform.localPosition
                = new Vector3(0, height + Clearance, 0);

            RectTransform rect = (RectTransform)flag.transform;
            // On a world-space canvas, sizeDelta is in world units, so the flag is 0.35 by 0.35.
            rect.sizeDelta = new Vector2(Size, Size);

            Canvas canvas = flag.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            Image image = flag.AddComponent<Image>();
            image.sprite = icon;
            image.color = Colour(Showing.Nothing);
            // Not a raycast target, so the flag never catches UI pointer hits.
            image.raycastTarget = false;

            flag.AddComponent<Face>();
            return flag;
        }

        /// <summary>
        /// The minimap's player icon, or null while the minimap is not up.
        /// </summary>
        private static Sprite PlayerIcon()
        {
            // Returns the sprite of the first icon entry whose pin type is Player.
            List<Minimap.SpriteData> sprites = Minimap.instance?.m_icons;
            if (sprites == null) { return null; }

            foreach (Minimap.SpriteData icon in sprites)
            {
                if (icon.m_name == Minimap.PinType.Player) { return icon.m_icon; }
            }
            return null;
        }

        /// <summary>
        /// Turns toward `GameCamera` in <see cref="LateUpdate"/>
        /// and bobs in the Y axis.
        /// </summary>
        internal sealed class Face : UnityEngine.MonoBehaviour
        {
            private const float BobMetres = 0.06f;
            private const float BobHertz = 1.2f;

            private float _restY;

            /// <summary>
            /// The rest height is read once, after Build has set the flag's local position, so the
            /// bob centres on that spot.
            /// </summary>
            private void Start() => _restY = transform.localPosition.y;

            private void LateUpdate()
            {
                GameCamera camera = GameCamera.instance;
                if (camera != null)
                {
                    // Copying the camera's rotation keeps the flag parallel to the screen,
                    // whatever way the villager turns.
                    transform.rotation = camera.transform.rotation;
                }

                Vector3 pos = transform.localPosition;
                // A sine of amplitude 0.06 m at 1.2 Hz; for example, at Time.time of about 0.208 s
                // (a quarter period), the flag is 0.06 m above its rest height.
                pos.y = _restY + Mathf.Sin(
                    Time.time * BobHertz * 2f * Mathf.PI) * BobMetres;
                transform.localPosition = pos;
            }
        }
    }
}
