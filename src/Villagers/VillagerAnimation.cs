using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// The villager's body language: the clips the jobs and the day ask for, played through the
    /// body's synced animator so every peer near enough sees them.
    /// </summary>
    internal sealed class VillagerAnimation : MonoBehaviour
    {
        /// <summary>The clip a swing plays when the hand holds nothing with its own.</summary>
        private const string BareSwing = "swing_axe";

        private ZSyncAnimation _sync;
        private Character _body;
        private ItemDrop.ItemData _held;
        private int _crafting;
        private bool _groundSat;

        private void Awake()
        {
            _sync = GetComponent<ZSyncAnimation>();
            _body = GetComponent<Character>();
        }

        private bool Ready => _sync != null && (_body == null || !_body.IsDead());

        /// <summary>Reaching down or out for something: a pick-up, a put-down, a hand on a station.</summary>
        internal void Reach()
        {
            if (!Ready) return;
            _sync.SetTrigger("interact");
        }

        /// <summary>One blow with what is in hand, or a plain swing with nothing there.</summary>
        internal void Swing()
        {
            if (!Ready) return;
            string clip = _held?.m_shared?.m_attack != null ? _held.m_shared.m_attack.m_attackAnimation : null;
            _sync.SetTrigger(string.IsNullOrEmpty(clip) ? BareSwing : clip);
        }

        /// <summary>
        /// Plays an emote; false when the body cannot: gone, dead, sat down or at a station.
        /// </summary>
        internal bool Emote(string emote)
        {
            if (!Ready || string.IsNullOrEmpty(emote)) return false;
            if (_groundSat || _crafting != 0 || (_body != null && _body.IsAttached())) return false;
            _sync.SetTrigger("emote_" + emote);
            return true;
        }

        /// <summary>Sits down on the ground, or gets up from it; asking for what already is does nothing.</summary>
        internal void GroundSit(bool down)
        {
            if (!Ready || _groundSat == down) return;
            _groundSat = down;
            _sync.SetTrigger(down ? "emote_sit" : "emote_stop");
        }

        /// <summary>Sits in a chair, or rises from it.</summary>
        internal void Sitting(bool seated)
            => Attached("attach_chair", seated);

        /// <summary>The station's own working clip; 0 stops it.</summary>
        internal void Crafting(int station)
        {
            if (_sync == null || _crafting == station) return;
            _crafting = station;
            _sync.SetInt("crafting", station);
        }

        /// <summary>What is now in hand, so a swing swings it.</summary>
        internal void Hold(ItemDrop.ItemData item)
            => _held = item;

        /// <summary>Turns an attached pose (a chair, a bench, a bed) on or off.</summary>
        internal void Attached(string pose, bool on)
        {
            if (_sync == null || string.IsNullOrEmpty(pose)) return;
            _sync.SetBool(pose, on);
        }
    }
}
