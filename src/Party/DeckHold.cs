/*
 * Holds party characters in place on a ship, either seated at a numbered berth attach point or
 * standing at a point kept in the ship's local space (Place -1). Seat and Stand replace any
 * earlier hold, build a Hold through Start and pin the body once. Pin re-places the body each time
 * it is called and matches the deck's velocity. When the ship object vanishes, Pin tries Rebind by
 * the ship's network id for up to 3 s before letting go. Release turns collision with the ship and
 * gravity back on, and RelativeTo reports the body's pose in ship space.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Party
{
    internal static class DeckHold
    {
        /// <summary>
        /// One Hold per held character; the Count &gt; 0 tests below skip the lookup when nobody is
        /// held.
        /// </summary>
        private static readonly Dictionary<Character, Hold> Held = new Dictionary<Character, Hold>();
        /// <summary>
        /// How long a direction given to Face overrides a stander's facing in Pin.
        /// </summary>
        private const float FaceSeconds = 0.6f;

        static DeckHold()
        {
            // Registers Held.Clear with the world reset hook, so every hold is dropped when that
            // reset fires.
            Core.WorldScoped.OnReset(Held.Clear);
        }

        internal static bool Holds(Character body) => Held.Count > 0 && body != null && Held.ContainsKey(body);

        /// <summary>
        /// Only standing holds (Place -1) take a facing. It returns the flat angle in degrees from
        /// the body's current forward to the new facing, e.g. forward (0,0,1) and flat (1,0,0) give
        /// 90, and 0 when nothing was applied.
        /// </summary>
        internal static float Face(Character body, Vector3 flat)
        {
            if (Held.Count == 0 || body == null || !Held.TryGetValue(body, out Hold hold) || hold.Place != -1)
            {
                return 0f;
            }

            // Flattened so the body stays upright; a near-vertical or zero direction is ignored
            // rather than normalized into noise.
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }

            hold.Facing = flat.normalized;
            hold.FacingUntil = Time.time + FaceSeconds;
            return Vector3.Angle(Vector3.ProjectOnPlane(body.transform.forward, Vector3.up), hold.Facing);
        }

        /// <summary>
        /// Gives -1 both for standers and for characters not held, so use Holds to tell these
        /// apart.
        /// </summary>
        internal static int PlaceOf(Character body)
        {
            return body != null && Held.TryGetValue(body, out Hold hold) ? hold.Place : -1;
        }

        /// <summary>
        /// Does nothing when the berth has no attach point. Re-seating in the same ship and place
        /// returns early without re-pinning.
        /// </summary>
        internal static void Seat(Character body, Ship ship, int place)
        {
            if (body == null || ship == null)
            {
                return;
            }

            Transform seat = ShipBerths.AttachOf(ship, place);
            if (seat == null)
            {
                return;
            }

            if (Held.TryGetValue(body, out Hold current) && current.Ship == ship && current.Place == place)
            {
                return;
            }

            // Release comes first so the old hold's collision ignores and gravity are undone
            // before Start overwrites the entry.
            Release(body);
            Hold hold = Start(body, ship);
            if (hold == null)
            {
                return;
            }

            hold.Place = place;
            Attach(hold, body, ship, seat);
            Pin(body);
        }

        /// <summary>
        /// Ignores collisions between every collider of the body and every ship collider, inactive
        /// ones included. It keeps the ship's list in Ignored so Release or Rebind can undo exactly
        /// those pairs.
        /// </summary>
        private static void Attach(Hold hold, Character body, Ship ship, Transform seat)
        {
            hold.Seat = seat;
            if (hold.Own != null)
            {
                hold.Ignored = ship.GetComponentsInChildren<Collider>(true);
                Ignore(hold.Own, hold.Ignored, true);
            }

            body.m_body.useGravity = false;
        }

        /// <summary>
        /// On the same ship a stander only gets a new local point. Seated to standing goes through
        /// Release, which restores collisions, because Stand never calls Attach.
        /// </summary>
        internal static void Stand(Character body, Ship ship, Vector3 local)
        {
            if (body == null || ship == null)
            {
                return;
            }

            if (Held.TryGetValue(body, out Hold current) && current.Ship == ship && current.Place == -1)
            {
                current.Local = local;
                return;
            }

            Release(body);
            Hold hold = Start(body, ship);
            if (hold == null)
            {
                return;
            }

            hold.Local = local;
            Pin(body);
        }

        /// <summary>
        /// The entry is removed before collisions are restored, so Holds is false at once; a
        /// missing rigidbody only skips the gravity reset.
        /// </summary>
        internal static void Release(Character body)
        {
            if (body == null || !Held.TryGetValue(body, out Hold hold))
            {
                return;
            }

            Held.Remove(body);
            if (hold.Ignored != null && hold.Own != null)
            {
                Ignore(hold.Own, hold.Ignored, false);
            }

            if (body.m_body != null)
            {
                body.m_body.useGravity = true;
            }
        }

        /// <summary>
        /// Returns null for a body without a rigidbody. A ship with no valid network view gets
        /// ZDOID.None, so Rebind can never recover that hold.
        /// </summary>
        private static Hold Start(Character body, Ship ship)
        {
            if (body.m_body == null)
            {
                return null;
            }

            ZNetView view = ship.GetComponent<ZNetView>();
            Hold hold = new Hold
            {
                ShipId = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None,
                Ship = ship,
                ShipBody = ship.GetComponent<Rigidbody>(),
                ShipView = view,
                Own = body.GetComponentsInChildren<Collider>(true)
            };
            // Non-kinematic so the velocity Pin writes moves the body with the deck.
            body.m_body.isKinematic = false;
            Held[body] = hold;
            return hold;
        }

        /// <summary>
        /// Returns true while the body is held and placed. If the ship is gone and Rebind fails,
        /// the body is frozen without gravity. Once more than 3 s have passed since LostSince it is
        /// released, e.g. lost at 10.0 and still lost at 13.1.
        /// </summary>
        internal static bool Pin(Character body)
        {
            if (Held.Count == 0 || body == null || !Held.TryGetValue(body, out Hold hold))
            {
                return false;
            }

            if (body.m_body == null)
            {
                Release(body);
                return false;
            }

            if (hold.Ship == null && !Rebind(hold, body))
            {
                if (hold.LostSince < 0f)
                {
                    hold.LostSince = Time.time;
                }

                if (Time.time - hold.LostSince > 3f)
                {
                    Release(body);
                    return false;
                }

                body.m_body.useGravity = false;
                body.m_body.linearVelocity = Vector3.zero;
                body.m_body.angularVelocity = Vector3.zero;
                return true;
            }

            // A bound ship ends any loss period, so a later loss starts a fresh 3 s.
            hold.LostSince = -1f;
            Rigidbody rigidbody = body.m_body;
            Transform bodyTransform = body.transform;
            Vector3 position;
            Quaternion rotation;
            if (hold.Place != -1)
            {
                // A destroyed attach point cannot be followed, so the seat is given up.
                if (hold.Seat == null)
                {
                    Release(body);
                    return false;
                }

                position = hold.Seat.position;
                rotation = hold.Seat.rotation;
            }
            else
            {
                position = hold.Ship.transform.TransformPoint(hold.Local);
                // Outside the FaceSeconds window the body keeps its own flat forward. A nearly
                // vertical forward (squared length 0.01 or less) keeps the current rotation
                // instead of calling LookRotation.
                Vector3 facing = Time.time < hold.FacingUntil ? hold.Facing : Vector3.ProjectOnPlane(bodyTransform.forward, Vector3.up);
                rotation = facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing, Vector3.up) : bodyTransform.rotation;
            }

            // Transform and rigidbody are both written so the drawn pose and the physics pose
            // agree until the next physics step.
            bodyTransform.position = position;
            bodyTransform.rotation = rotation;
            rigidbody.position = position;
            rigidbody.rotation = rotation;
            rigidbody.useGravity = false;
            // Ship's point velocity at the body's position, so a turning ship carries the body
            // along between pins.
            rigidbody.linearVelocity = VelocityAt(hold, position);
            rigidbody.angularVelocity = Vector3.zero;
            // Resets these every pin, so they follow the held pose rather than where the body was
            // before it was held.
            body.m_lastGroundTouch = 0f;
            body.m_maxAirAltitude = position.y;
            return true;
        }

        /// <summary>
        /// Tests every pair, own count times ship count; destroyed colliders compare null and are
        /// skipped.
        /// </summary>
        private static void Ignore(Collider[] own, Collider[] ship, bool ignore)
        {
            foreach (Collider mine in own)
            {
                if (mine == null)
                {
                    continue;
                }

                foreach (Collider theirs in ship)
                {
                    if (theirs != null)
                    {
                        Physics.IgnoreCollision(mine, theirs, ignore);
                    }
                }
            }
        }

        /// <summary>
        /// Looks the ship up again by network id and drops the old ship's collision ignores before
        /// binding the new instance. For a seat that is no longer found it returns false with Ship
        /// already set, so the next Pin releases the body if the old Seat is gone.
        /// </summary>
        private static bool Rebind(Hold hold, Character body)
        {
            if (hold.ShipId.IsNone() || ZNetScene.instance == null)
            {
                return false;
            }

            GameObject found = ZNetScene.instance.FindInstance(hold.ShipId);
            Ship ship = found != null ? found.GetComponent<Ship>() : null;
            if (ship == null)
            {
                return false;
            }

            if (hold.Ignored != null && hold.Own != null)
            {
                Ignore(hold.Own, hold.Ignored, false);
            }

            hold.Ignored = null;
            hold.Ship = ship;
            hold.ShipBody = ship.GetComponent<Rigidbody>();
            hold.ShipView = ship.GetComponent<ZNetView>();
            if (hold.Place != -1)
            {
                Transform seat = ShipBerths.AttachOf(ship, hold.Place);
                if (seat == null)
                {
                    return false;
                }

                Attach(hold, body, ship, seat);
            }

            return true;
        }

        /// <summary>
        /// Zero when the ship has no rigidbody, so the body then only follows position.
        /// </summary>
        private static Vector3 VelocityAt(Hold hold, Vector3 point) => hold.ShipBody != null ? hold.ShipBody.GetPointVelocity(point) : Vector3.zero;

        /// <summary>
        /// Returns false when the body is not held or the ship or its network view is missing or
        /// invalid. Position and rotation are in the ship's local space; velocity is always
        /// reported as zero.
        /// </summary>
        internal static bool RelativeTo(Character body, out ZDOID parent, out Vector3 position, out Quaternion rotation, out Vector3 velocity)
        {
            parent = ZDOID.None;
            position = Vector3.zero;
            rotation = Quaternion.identity;
            velocity = Vector3.zero;
            if (Held.Count == 0 || body == null || !Held.TryGetValue(body, out Hold hold))
            {
                return false;
            }

            if (hold.Ship == null || hold.ShipView == null || !hold.ShipView.IsValid())
            {
                return false;
            }

            Transform shipTransform = hold.Ship.transform;
            parent = hold.ShipView.GetZDO().m_uid;
            position = shipTransform.InverseTransformPoint(body.transform.position);
            rotation = Quaternion.Inverse(shipTransform.rotation) * body.transform.rotation;
            return true;
        }

        /// <summary>
        /// Place -1 means standing at Local; LostSince and FacingUntil at -1 mean no loss and no
        /// facing override; Ignored stays null until Attach.
        /// </summary>
        private sealed class Hold
        {
            internal Ship Ship;
            internal Rigidbody ShipBody;
            internal ZNetView ShipView;
            internal ZDOID ShipId;
            internal Transform Seat;
            internal Vector3 Local;
            internal Vector3 Facing;
            internal Collider[] Own;
            internal Collider[] Ignored;
            internal int Place = -1;
            internal float LostSince = -1f;
            internal float FacingUntil = -1f;
        }
    }
}
