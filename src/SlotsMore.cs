/*
 * Holds the band state shared by all parts of the class, and recognises keys: by the game's key
 * prefab names, or by the shared name of any door key item in the current scene's prefabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    using Inventory = global::Inventory;

    public static partial class Slots
    {
        /// <summary>
        /// _bagRows is the bag height the band was taken at; _next is when Tick next forces a
        /// replan.
        /// </summary>
        static int _bagRows;
        static bool _dirty, _running;
        static float _next;
        static Inventory _band;
        static Inventory _watched;
        static HashSet<string> _keys;
        static object _keysScene;

        // - - - the pocket reserved for keys - - -
        //
        // Door keys are only known once every prefab exists, so the set is rebuilt whenever the scene changes.
        internal static bool IsKey(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // Known key prefab names match before the scene lookup.
            if (KeyRingRules.IsGameKey(item.m_dropPrefab == null ? null : item.m_dropPrefab.name)) return true;
            var scene = ZNetScene.instance;
            // The door key name set is rebuilt when first needed and whenever ZNetScene.instance
            // changes; with no scene it stays empty.
            if (_keys == null || scene != _keysScene)
            {
                _keys = new HashSet<string>();
                _keysScene = scene;
                if (scene != null)
                    foreach (var prefab in scene.m_prefabs)
                    {
                        var door = prefab != null ? prefab.GetComponent<Door>() : null;
                        if (door != null && door.m_keyItem != null) _keys.Add(door.m_keyItem.m_itemData.m_shared.m_name);
                    }
            }
            return _keys.Contains(item.m_shared.m_name);
        }

    }
}
