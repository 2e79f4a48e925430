// Stand-in for an item-drawer mod (not the real mod): a Drawer component marks a container that is
// an item drawer.
using BepInEx;
using UnityEngine;

namespace ItemDrawers
{
    [BepInPlugin("itemdrawers", "ItemDrawers", "1.0.0")]
    public class DrawersPlugin : BaseUnityPlugin
    {
    }

    public class Drawer : MonoBehaviour
    {
    }
}
