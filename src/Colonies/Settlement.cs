using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// One base as the rest of the mod is handed it: its state, its hearth's id and where the
    /// hearth stands. Made from a loaded Colony it also carries that Colony; made from a record
    /// or from what the server mirrored, it carries none.
    /// </summary>
    /// <remarks>
    /// default(Settlement) is no base at all: its state is not valid and its id is None.
    /// </remarks>
    internal readonly struct Settlement
    {
        private readonly Colony _live;

        internal Settlement(ColonyState state, ZDOID id, Vector3 where)
        {
            State = state;
            Id = id;
            Where = where;
            _live = null;
        }

        /// <summary>
        /// A null or destroyed Colony gives the same as default(Settlement).
        /// </summary>
        internal Settlement(Colony colony)
        {
            bool loaded = colony != null;
            _live = loaded ? colony : null;
            State = loaded ? colony.State : default;
            Id = loaded ? colony.Id : ZDOID.None;
            Where = loaded ? colony.transform.position : Vector3.zero;
        }

        internal ColonyState State { get; }
        internal ZDOID Id { get; }

        /// <summary>
        /// Where the hearth stood when this was made; a moved hearth is read again through a new
        /// Settlement.
        /// </summary>
        internal Vector3 Where { get; }

        internal bool IsValid => State.IsValid;

        /// <summary>
        /// The loaded Colony this was made from, or null - also once that Colony has been
        /// destroyed.
        /// </summary>
        internal Colony Live => _live != null ? _live : null;

        internal ZNetView View => Live != null ? Records.View(Live) : null;

        /// <summary>
        /// How far around its hearth the base reaches: the loaded Colony's own reach, or the reach
        /// every hearth has from the settings where none is loaded.
        /// </summary>
        internal float Radius => Live != null ? Live.EffectiveRadius : Colony.ReachFromSettings;

        /// <summary>
        /// Within the hearth's own circle; the flags and work areas around it are KolonyReach's.
        /// </summary>
        internal bool AtHearth(Vector3 point) => IsValid && new Circle(Where, Radius).Contains(point);

        /// <summary>
        /// True only for a state read off a record on this machine; a mirrored one is asked for.
        /// </summary>
        internal bool Writable => State.Writable;

        public static implicit operator Settlement(Colony colony) => new Settlement(colony);
    }
}
