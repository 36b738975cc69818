/*
 * Base behaviour for a placed marker whose reach radius and given name are stored on its network
 * record, shown on hover and opened on use. Subclasses supply the record keys, the radius limits
 * and the texts. Every read goes through Bind, and callers get fallback values while the record is
 * invalid. A change first passes MayChange. It is then either sent as a command when
 * ColonyCommands.MustAsk holds, or written straight to the record. A radius sent as a command is
 * shown locally for a few seconds, so the hover keeps the new value until the record catches up.
 */
using Jalnolor.Core;
using UnityEngine;
namespace Jalnolor.Colonies
{
    internal abstract class MarkerPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Radius most recently sent as a command, or -1 when none is pending; _askedAt holds the
        /// Time.time it was sent.
        /// </summary>
        private float _asked = -1f;
        private float _askedAt;
        private const float AskedSeconds = 5f;

        protected abstract int RadiusKey { get; }
        protected abstract int NameKey { get; }
        protected abstract string Token { get; }
        protected abstract string Unnamed { get; }
        protected abstract float FallbackRadius { get; }
        protected abstract float LeastRadius { get; }
        protected abstract float MostRadius { get; }
        protected abstract string NobodysLine { get; }
        protected abstract string ReachLine(float radius);
        protected abstract string PromptVerb { get; }
        protected abstract void Open();
        ZNetView _nview;

        protected static string Localised(string token, string fallback)
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : fallback;
        }

        bool Bind()
        {
            // The component is looked up once and cached; a false result makes every caller use
            // its fallback.
            if (_nview == null) _nview = GetComponent<ZNetView>();
            return _nview != null && _nview.IsValid();
        }

        internal ZDOID Id => Bind() ? _nview.GetZDO().m_uid : ZDOID.None;
        internal ZDOID Owner => Bind() ? ColonyMembership.GetColony(_nview.GetZDO()) : ZDOID.None;

        internal float Radius
        {
            get
            {
                if (!Bind()) return FallbackRadius;
                float v = RadiusOf(_nview.GetZDO(), RadiusKey, FallbackRadius, LeastRadius, MostRadius);
                // Example: the record holds 8 and 12 was asked two seconds ago, so this returns
                // 12. Once the record reads 12, or five seconds have passed, the pending value is
                // dropped and the stored one is returned.
                if (_asked >= 0f && Time.time - _askedAt < AskedSeconds && !Mathf.Approximately(v, _asked)) return _asked;
                _asked = -1f;
                return v;
            }
        }

        protected static float RadiusOf(ZDO zdo, int radiusKey, float fallback, float least, float most)
        {
            float value = zdo?.GetFloat(radiusKey, 0f) ?? 0f;
            // A zero, negative or missing value means unset and takes the fallback before
            // clamping. With fallback 10 and limits 4 to 30, unset gives 10 and a stored 50 gives
            // 30.
            return Mathf.Clamp(value > 0f ? value : fallback, least, most);
        }

        internal bool MayChange()
        {
            if (Access.CanChangePieceOf(Owner)) return true;
            Report.Say("That belongs to a Kolony you are not a member of.");
            return false;
        }

        internal void SetRadius(float radius)
        {
            if (!Bind() || !MayChange()) return;
            if (Net.ColonyCommands.MustAsk)
            {
                // The local preview is clamped the same way the record would be. The raw value is
                // sent in round-trip invariant form, so the receiver gets the exact float whatever
                // the locale.
                _asked = Mathf.Clamp(radius, LeastRadius, MostRadius);
                _askedAt = Time.time;
                Net.ColonyCommands.Send(Net.Command.SetMarkerRadius,
                    _nview.GetZDO().m_uid.ToString(),
                    radius.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            else WriteRadius(_nview.GetZDO(), radius);
        }

        internal void WriteRadius(ZDO zdo, float radius)
        {
            if (zdo == null) return;
            // The clamp keeps stored values within the subclass limits, whatever value was asked
            // for.
            Ownership.Edit(zdo);
            zdo.Set(RadiusKey, Mathf.Clamp(radius, LeastRadius, MostRadius));
        }

        protected static string GivenNameOf(ZDO zdo, int nameKey)
        {
            return (zdo?.GetString(nameKey, string.Empty) ?? string.Empty).Trim();
        }

        internal string GivenName => Bind() ? GivenNameOf(_nview.GetZDO(), NameKey) : string.Empty;

        protected static string NameOf(ZDO zdo, int nameKey, string unnamed)
        {
            string given = GivenNameOf(zdo, nameKey);
            return given.Length == 0 ? unnamed : given;
        }

        internal string Name => Bind() ? NameOf(_nview.GetZDO(), NameKey, Unnamed) : Unnamed;

        internal void SetName(string name)
        {
            if (!Bind() || !MayChange()) return;
            if (Net.ColonyCommands.MustAsk)
            {
                // On this path nothing is written locally; the trimmed name goes out with the
                // record id.
                Net.ColonyCommands.Send(Net.Command.RenameFlag, _nview.GetZDO().m_uid.ToString(), (name ?? string.Empty).Trim());
                return;
            }
            Ownership.Edit(_nview);
            ZDO zdo = _nview.GetZDO();
            zdo.Set(NameKey, (name ?? string.Empty).Trim());
            // After the write, the colony's structure entry gets the shown name, so a blank name
            // appears there as the Unnamed text.
            ZDOID hearth = ColonyMembership.GetColony(zdo);
            string shown = NameOf(zdo, NameKey, Unnamed);
            ColonyOperations.RenameStructure(hearth, zdo.m_uid, shown);
        }

        protected static void WriteName(ZDOID id, int nameKey, string unnamed, string name)
        {
            ZDO zdo = Records.Zdo(id);
            if (zdo == null) return;
            string given = (name ?? string.Empty).Trim();
            // A name equal to the placeholder is stored as empty, so NameOf keeps showing Unnamed
            // instead of a given name that only looks the same.
            if (given == unnamed) given = string.Empty;
            Ownership.Edit(zdo);
            zdo.Set(nameKey, given);
        }

        public string GetHoverName() => Token;
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!Bind()) return Unnamed;
            ZDOID owner = Owner;
            string who = owner.IsNone()
                ? "<color=grey>" + NobodysLine + "</color>"
                : "<color=orange>" + WorkFlag.OwnerName(owner) + "</color>";
            string prompt = "[<color=yellow><b>$KEY_Use</b></color>] " + PromptVerb;
            if (Localization.instance != null) prompt = Localization.instance.Localize(prompt);
            // Lines in order: the shown name, then the coloured owner or nobody's line, then the
            // reach line, then the localised use prompt and hover hints. The reach line uses
            // Radius, so a pending asked value shows there.
            return Name + "\n" + who + "\n<color=grey>" + ReachLine(Radius) + "</color>\n"
                + prompt + Ui.HoverHints.For(_nview.GetZDO(), gameObject, "");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use does nothing, so only a press calls Open.
            if (hold) return false;
            Open();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
