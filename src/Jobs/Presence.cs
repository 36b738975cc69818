/*
 * Declares the three presence states; Standing is 0 and the default.
 */
using global::Jalnolor.Colonies;
using global::Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs
{
    internal enum Presence { Standing, Pending, Gone }
}
