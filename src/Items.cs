using System;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace HatHunt
{
    // Flag bits carried by networked hat items.
    public static class ItemFlags
    {
        /// <summary>
        /// These are distinct bits, so an item can carry both at once.
        /// </summary>
        public const byte Runaway = 1;
        public const byte Tired = 2;
    }

    // Synced data for a custom item: Kind 1 is a hat, 2 a crate.
    public struct ItemInfo
    {
        public byte Kind;
        public HatKey Key;
        public CrateType Crate;
        public byte Flags;
    }
}
