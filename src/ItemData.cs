/*
 * Holds one process-wide table of ItemInfo keyed by ulong id, which Clear empties.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace HatHunt
{
    public static class ItemData
    {
        public static readonly Dictionary<ulong, ItemInfo> ById = new Dictionary<ulong, ItemInfo>();
        public static void Clear() { ById.Clear(); }
    }
}
