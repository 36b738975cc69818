using HarmonyLib;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party
{
    // When the local player goes through a teleport door, the settlers in their
    // party that this peer owns follow once the player has landed. A used door
    // is only followed for a short while after.
    internal static class DoorFollow
    {
        // How close to the landing the player must be before the party follows.
        private const float ArrivedWithin = 8f;

        // How long a used door stays open to the party.
        private const float LapseSeconds = 15f;

        // Spacing between the rings the settlers land on.
        private const float Scatter = 1.2f;

        private static Player _leader;
        private static Vector3 _landing;
        private static float _recordedAt;


        [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
        private static class OnDoorUsed
        {
            private static void Postfix(Teleport __instance, Humanoid character, bool __result)
            {
                // Only a successful use of a door that has a target point is recorded.
                if (!__result || __instance == null || __instance.m_targetPoint == null)
                    return;

                Humanoid came = character;
                // Door use by any other player is ignored here.
                if (!(came is Player plive) || plive != Player.m_localPlayer) return;
                Transform point = __instance.m_targetPoint.transform;
                _leader = plive;
                // Example: the landing sits one unit along the target's forward direction and one
                // unit down its up direction from the target point.
                _landing = point.position + point.forward - point.up;
                _recordedAt = Time.time;
            }
        }


        // Moves the party over once the leader has arrived.
        internal sealed class Driver : MonoBehaviour
        {
            internal static void Register(GameObject host) { host.AddComponent<Driver>(); }
            private void Update()
            {
                if (_leader == null)
                    return;
                // After 15 seconds the door is forgotten, even if the leader never arrived.
                if (Time.time - _recordedAt > LapseSeconds)
                {
                    _leader = null;
                    return;
                }
                // The party waits while the leader is still teleporting or more than 8 m from the
                // landing.
                if (_leader.IsTeleporting() || Vector3.Distance(_leader.transform.position, _landing) > ArrivedWithin)
                    return;

                long player = _leader.GetPlayerID();
                int index = 0;
                foreach (Villager v in Villager.Instances)
                {
                    if (v == null)
                        continue;
                    VillagerState state = v.State;
                    if (!state.IsValid || state.PartyOwner != player)
                        continue;
                    ZNetView nv = Records.View(v);
                    // Only settlers whose view this peer owns are moved.
                    if (nv == null || !nv.IsOwner())
                        continue;

                    // Settlers away on a supply run stay where they are.
                    if (SupplyRun.IsSuspended(state))
                        continue;

                    // A settler aboard a ship is taken off it before being moved.
                    if (Sailing.IsAboard(state)) state.SetAboard(ZDOID.None);
                    v.Displace(Landing(index));
                    // Only settlers that were moved advance the index, so skipped ones leave no
                    // gap in the rings.
                    index++;
                }
                // Cleared after one pass, so one door use moves the party at most once.
                _leader = null;
            }


            // The settler's spot on the ring where it can be stood on, else a
            // spot beside the anchor, else just above the landing.
            private Vector3 Landing(int index)
            {
                PartyAnchor anchor = new PartyAnchor(_landing, _leader.transform.forward,
                                                     _leader.GetPlayerName(), _leader, PartyKind.WithPlayer,
                                                     BandSpacing.Configured().WorkRadius, false, false, null);
                return PartyMembership.TryStand(anchor, Ring(index), out Vector3 spot)
                    ? spot : PartyMembership.TryBeside(anchor, out spot)
                        ? spot : _landing + Vector3.up * 0.3f;
            }

            private Vector3 Ring(int index)
            {
                // 5 settlers to a ring, each ring one Scatter further out.
                float angle = index * 72f * Mathf.Deg2Rad;
                // index / 5 is integer division. Indexes 0 to 4 sit 1.2 m out at 0°, 72°, 144°,
                // 216° and 288°; index 5 comes back to 0° at 2.4 m.
                return _landing + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (Scatter * (1 + index / 5));
            }
        }
    }
}
