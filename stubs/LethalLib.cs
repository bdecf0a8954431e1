// Stand-in for the LethalLib modding library (LethalLib.Modules); not the real library. The shop is
// the list of registered items; network prefabs are templates kept under one inactive holder.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        public sealed class ShopItem
        {
            public Item item;
            public int price;
        }

        public static readonly List<ShopItem> shopItems = new List<ShopItem>();

        public static void RegisterShopItem(Item shopItem, int price) =>
            shopItems.Add(new ShopItem { item = shopItem, price = price });
    }

    public static class NetworkPrefabs
    {
        static GameObject _holder;

        // A template: it sits under an inactive holder, so it never runs, and its copies are active.
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (_holder == null) { _holder = new GameObject("NetworkPrefabs"); _holder.SetActive(false); }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }
}
