// Stand-in driver for the game (Assembly-CSharp): lobby builders for the tests - the Steam lobby with
// its members, the run manager's network half, a room module, the inventory bar and the pause menu
// with its Quit button. Nothing in src/ calls it.
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnityEngine;

public static partial class StandIn
{
    // The game's Steam lobby manager holding a lobby with this id and these members (Steam ids).
    public static SteamLobbyManager.Lobby SteamLobby(ulong id = 4242, params ulong[] members)
    {
        var m = new GameObject("Steam Lobby Manager").AddComponent<SteamLobbyManager>();
        var lob = (SteamLobbyManager.Lobby)typeof(SteamLobbyManager).GetField("currentLobby", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m);
        lob.Id = new SteamLobbyManager.SteamId { Value = id };
        foreach (ulong s in members) lob.Members.Add(new SteamLobbyManager.Friend { Id = new SteamLobbyManager.SteamId { Value = s } });
        return lob;
    }

    // The run manager's network half, with its view.
    public static RunManagerPUN RunPun()
    {
        var go = new GameObject("Run Manager PUN");
        var pun = go.AddComponent<RunManagerPUN>();
        pun.photonView = go.AddComponent<PhotonView>();
        RunManager.instance.runManagerPUN = pun;
        return pun;
    }

    // A room module with its view, open to the top.
    public static Module RoomModule(string name)
    {
        var go = new GameObject(name);
        var m = go.AddComponent<Module>();
        m.photonView = go.AddComponent<PhotonView>();
        m.ConnectingTop = true;
        return m;
    }

    // The inventory bar with the game's three spots (indices 0-2), each with its key text.
    public static InventoryUI InventoryBar()
    {
        var go = new GameObject("Inventory UI");
        for (int i = 0; i < 3; i++)
        {
            var s = Part<InventorySpot>(go, "Slot " + (i + 1));
            s.inventorySpotIndex = i;
            s.noItem = Part<TextMeshProUGUI>(s.gameObject, "No Item");
            var key = Part<InputGlyphText>(s.gameObject, "Key");
            key.label = key.gameObject.AddComponent<TextMeshProUGUI>();
            key.label.text = (i + 1).ToString();
        }
        return go.AddComponent<InventoryUI>();
    }

    // The pause menu page: two buttons above 'Quit game', 40 apart.
    public static MenuPageEsc PauseMenu()
    {
        var page = new GameObject("Menu Page Esc");
        string[] texts = { "Resume", "Settings", "Quit game" };
        for (int i = 0; i < texts.Length; i++)
        {
            var b = Part<MenuButton>(page, texts[i]);
            b.buttonTextString = texts[i];
            b.transform.localPosition = new Vector3(0, 100 - 40 * i, 0);
            b.gameObject.AddComponent<UnityEngine.UI.Button>();
            Part<TextMeshProUGUI>(b.gameObject, "Text").text = texts[i];
        }
        return page.AddComponent<MenuPageEsc>();
    }
}
