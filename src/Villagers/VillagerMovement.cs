using UnityEngine;

namespace Jalnolor.Villagers
{
    // The two things every walk and every pause asks of the body: stand still, and turn
    // to face something.
    internal static class VillagerMovement
    {
        /// <summary>Degrees a second a standing villager turns through.</summary>
        private const float TurnDegreesPerSecond = 360f;

        /// <summary>Stops the body where it is; the walk hears of it through the AI.</summary>
        internal static void Stop(MonsterAI ai)
        {
            if (ai == null) return;
            ai.StopMoving();
        }

        /// <summary>Turns toward <paramref name="point"/> by as much as <paramref name="deltaTime"/> allows.</summary>
        internal static void FaceTowards(MonsterAI ai, Vector3 point, float deltaTime)
        {
            Character body = ai != null ? ai.m_character : null;
            if (body == null) return;
            Vector3 toward = point - body.transform.position;
            toward.y = 0f;
            // A point underfoot gives no direction, and the body keeps its heading.
            if (toward.sqrMagnitude < 0.0001f) return;
            Vector3 forward = body.transform.forward;
            forward.y = 0f;
            // No step given turns the whole way at once.
            Vector3 facing = deltaTime > 0f && forward.sqrMagnitude > 0.0001f
                ? Vector3.RotateTowards(forward.normalized, toward.normalized, TurnDegreesPerSecond * Mathf.Deg2Rad * deltaTime, 0f)
                : toward.normalized;
            body.SetLookDir(facing);
        }
    }
}
