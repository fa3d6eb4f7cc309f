// Stand-in driver for the game (Assembly-CSharp): menu builders for the tests - an item held in a
// player's inventory slot. Nothing in src/ calls them.
using Photon.Pun;
using UnityEngine;

public static partial class StandIn
{
    // An item of that name and kind equipped in the player's slot (0-based), listed by the item manager.
    public static ItemEquippable Carry(PlayerAvatar who, string name, int slot, SemiFunc.itemType kind = SemiFunc.itemType.item_melee)
    {
        if (ItemManager.instance == null) new GameObject("Item Manager").AddComponent<ItemManager>();
        var go = new GameObject(name);
        go.AddComponent<PhotonView>();
        var ia = go.AddComponent<ItemAttributes>();
        ia.itemName = name; ia.itemType = kind;
        ItemManager.instance.spawnedItems.Add(ia);
        var eq = go.AddComponent<ItemEquippable>();
        eq.isEquipped = true; eq.currentState = ItemEquippable.ItemState.Equipped;
        eq.inventorySpotIndex = slot; eq.ownerPlayerId = who.photonView.ViewID;
        return eq;
    }
}
