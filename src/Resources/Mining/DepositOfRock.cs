namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// A deposit struck as one (<c>MineRock</c>): a single area, its health in
    /// the record.
    /// </summary>
    internal sealed class DepositOfRock : WholeRock
    {
        private readonly MineRock _rock;

        internal DepositOfRock(ZNetView view, MineRock rock) : base(view, "that one is out")
        {
            _rock = rock;
        }

        internal override int MinToolTier => _rock != null ? _rock.m_minToolTier : 0;

        protected override UnityEngine.Component Rock => _rock;

        protected override float FullHealth => _rock.m_health;

        protected override void Damage(HitData hit) => _rock.Damage(hit);
    }
}
