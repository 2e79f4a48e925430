// Stand-in for Kvist, a sorting mod (not the real mod): a chest's label is read from its ZDO under
// LabelKey; IndexChanged indexes the labelled chests again and logs them. A KvistNest component
// marks one of Kvist's own chests.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Kvist
{
    [BepInPlugin("kvist.sort", "Kvist", "1.0.0")]
    public class KvistPlugin : BaseUnityPlugin
    {
        public const string LabelKey = "kvist_label";
        public static readonly Dictionary<Container, string> Indexed = new Dictionary<Container, string>();
        private static ManualLogSource _log;

        private void Awake() => _log = Logger;

        public static void IndexChanged()
        {
            Indexed.Clear();
            int key = LabelKey.GetStableHashCode();
            foreach (Container c in Object.FindObjectsOfType<Container>())
            {
                ZNetView nv = c.GetComponent<ZNetView>();
                string label = nv != null && nv.IsValid() ? nv.GetZDO().GetString(key, "") : "";
                if (label.Length > 0) Indexed[c] = label;
            }
            _log.LogInfo($"Indexed {Indexed.Count} labelled chests: {string.Join(", ", Indexed.Values)}");
        }
    }

    public class KvistNest : MonoBehaviour
    {
    }
}
