/*
 * The game's own container and ward checks. They are private members of Container and
 * PrivateArea, reached through AccessTools as Registration and ContainerPatches reach theirs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PritaNex
{
    internal static class Access
    {
        /// <summary>
        /// All members are looked up by name once, when the class is first used. The wrappers below
        /// invoke them and unbox the result.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        /// <summary>
        /// Static field listing every ward, which is why AllWards reads it with a null target.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AllAreas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly System.Reflection.MethodInfo IsEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly System.Reflection.MethodInfo IsInside = AccessTools.Method(typeof(PrivateArea), "IsInside", new[] { typeof(Vector3), typeof(float) });
        private static readonly System.Reflection.MethodInfo IsPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) });

        /// <summary>
        /// Runs the container's own access check for the given player id.
        /// </summary>
        internal static bool ContainerCheckAccess(Container c, long playerId) => (bool)CheckAccess.Invoke(c, new object[] { playerId });

        internal static List<PrivateArea> AllWards() => (List<PrivateArea>)AllAreas.GetValue(null);

        internal static bool WardEnabled(PrivateArea w) => (bool)IsEnabled.Invoke(w, null);

        /// <summary>
        /// Asks whether the point, with the given radius, lies inside the ward.
        /// </summary>
        internal static bool WardInside(PrivateArea w, Vector3 point, float radius) => (bool)IsInside.Invoke(w, new object[] { point, radius });

        /// <summary>
        /// Asks whether the given player id is permitted in the ward.
        /// </summary>
        internal static bool WardPermitted(PrivateArea w, long playerId) => (bool)IsPermitted.Invoke(w, new object[] { playerId });
    }
}
