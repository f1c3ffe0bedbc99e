/*
 * Unity component storing a chosen item name and its orientation flag.
 */
using UnityEngine;

namespace ItemStandMenu
{
    internal sealed class MenuChoice : MonoBehaviour
    {
        internal string ItemName;
        internal bool Horizontal;
    }
}
