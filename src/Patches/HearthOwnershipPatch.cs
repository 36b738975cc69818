using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using HarmonyLib;

namespace Jalnolor.Patches
{
    /// <summary>
    /// A hearth's data is owned by the server. After the game releases zdos, the
    /// server keeps every colony's hearth through <see cref="Ownership.Keep"/>; and a
    /// client that writes a hearth the server keeps, without owning it, keeps the
    /// change on its own machine instead of sending it.
    /// </summary>
    internal static class HearthOwnershipPatch
    {
        /// <summary>
        /// Raised only for the span of ZDOMan.ReleaseNearbyZDOS and lowered by the finalizer, so it
        /// never stays set after that method throws.
        /// </summary>
        internal static bool InRelease { get; private set; }

        [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
        private static class ReleaseScope
        {
            private static void Prefix() => InRelease = true;
            private static void Finalizer() => InRelease = false;
        }

        [HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
        private static class KeepHearths
        {
            private static void Postfix()
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // Runs after the game's own release pass, so the hearths are taken back before
                // anything else can claim them.
                Guarded.Watch("ZDOMan.ReleaseZDOS hearths", delegate
                {
                    // A null colony in the list is skipped rather than ending the loop.
                    foreach (Colony b in Colony.Instances)
                        if (b != null) Ownership.Keep(b.State.Raw);
                });
            }
        }

        /// <summary>
        /// Each writer is warned about only once per session, however often it writes.
        /// </summary>
        private static readonly HashSet<string> Named = new HashSet<string>();

        [HarmonyPatch(typeof(ZDOMan), "ClientChanged")]
        private static class ClientChanged
        {
            private static bool Prefix(ZDOMan __instance, ZDOID id)
            {
                // The server always sends its own changes; only a client is held back here.
                if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
                ZDO zdo = __instance.GetZDO(id);
                // An owned zdo, or one the server does not keep, is sent as usual.
                if (zdo == null || zdo.IsOwner() || !Ownership.ServerKeeps(zdo)) return true;

                // Undo the revision bump; the change stays on this machine.
                if (zdo.DataRevision != 0) zdo.DataRevision--;

                string caller = Caller();
                if (Named.Add(caller))
                    Log.Warning("[ownership] " + caller + " wrote a hearth this game does not own - kept here, not sent");
                // Returning false skips the game's ClientChanged, so the zdo is never queued for
                // sending.
                return false;
            }

            // The first Jalnolor frame above this patch names the writer; anything
            // else reports as the game.
            private static string Caller()
            {
                // Skips two frames, this method and the prefix, so the walk starts at the patched
                // call.
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(2, false);
                // GetFrames can return null, and then the walk sees no frames.
                foreach (System.Diagnostics.StackFrame frame in trace.GetFrames() ?? new System.Diagnostics.StackFrame[0])
                {
                    System.Reflection.MethodBase method = frame.GetMethod();
                    System.Type type = method != null ? method.DeclaringType : null;
                    if (type == null || type.Namespace == null || !type.Namespace.StartsWith("Jalnolor", System.StringComparison.Ordinal)) continue;
                    // The patch's own frames are skipped so they are not named as the writer.
                    if (type == typeof(ClientChanged)) continue;
                    return type.Name + "." + method.Name;
                }
                return "the game";
            }
        }
    }
}
