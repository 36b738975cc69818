// Plain stand-in for Jotunn's piece configs (PieceConfig, RequirementConfig) and empty prefabs, written
// from the plug-in's calls: a custom piece takes its name, description and what it is built of from its
// config; the piece table and category are kept as given.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string PieceTable { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>The piece is named as given, and built of the items named (by prefab) in the amounts given.</summary>
        internal void Apply(Piece piece)
        {
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            piece.m_resources = Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover,
            }).ToArray();
        }
    }

    public partial class RequirementConfig
    {
        public string Item { get; set; } = string.Empty;
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
    }
}

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        /// <summary>A blank prefab, asleep in the container, with a ZNetView when asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container.transform, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }
    }
}

public partial class Piece
{
    public string m_description = string.Empty;
}
