namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// Loose rock (<c>Destructible</c>) the pickaxe can affect: a single area,
    /// broken whole once its health is spent.
    /// </summary>
    internal sealed class LooseRock : WholeRock
    {
        private readonly Destructible _rock;

        internal LooseRock(ZNetView view, Destructible rock) : base(view, "broken up")
        {
            _rock = rock;
        }

        internal override int MinToolTier => _rock != null ? _rock.m_minToolTier : 0;

        protected override UnityEngine.Component Rock => _rock;

        protected override float FullHealth => _rock.m_health;

        protected override void Damage(HitData hit) => _rock.Damage(hit);
    }
}
