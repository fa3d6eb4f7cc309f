// Stand-in for the game's own classes (Assembly-CSharp): menus (menu manager, save and server pages, lobby page, sliders, HUD). Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public enum MenuPageIndex { Main, Saves, ServerList, Lobby, Esc }

public partial class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Dud, Tick }
    public static MenuManager instance;
    public MonoBehaviour currentPage;
    public Dictionary<MenuPageIndex, MonoBehaviour> pages = new Dictionary<MenuPageIndex, MonoBehaviour>();
    public List<MenuClickEffectType> clicks = new List<MenuClickEffectType>();
    public string popUpHeader, popUpText;
    public UnityAction<string> popUpConfirm;
    void Awake() { instance = this; }
    public void PageCloseAll() { if (currentPage != null) currentPage.gameObject.SetActive(false); currentPage = null; }
    public MonoBehaviour PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop)
    {
        System.Type t = menuPageIndex == MenuPageIndex.Saves ? typeof(MenuPageSaves) : menuPageIndex == MenuPageIndex.ServerList ? typeof(MenuPageServerList) : typeof(MenuPageLobby);
        pages.TryGetValue(menuPageIndex, out MonoBehaviour page);
        if (page == null) pages[menuPageIndex] = page = (MonoBehaviour)new GameObject("Menu Page " + menuPageIndex).AddComponent(t);
        page.gameObject.SetActive(true);
        currentPage = page;
        return page;
    }
    public void MenuEffectClick(MenuClickEffectType effectType, Component parentPage = null, float pitch = -1f, float volume = -1f, bool soundOnly = false, bool forceClick = false) { clicks.Add(effectType); }
    public void PagePopUpTextInput(string popUpHeader, Component parentPage, Color headerColor, string bodyText, object bodyAction, string defaultText, string buttonText,
        object cancelAction, bool richText, int characterLimit, bool numbersOnly, UnityAction<string> confirmEvent, object cancelEvent)
    { this.popUpHeader = popUpHeader; popUpText = defaultText; popUpConfirm = confirmEvent; }
}

public partial class MenuPageServerList : MonoBehaviour
{
    bool searchInProgress;
    public int created;
    public void ButtonCreateNew() { created++; }
}

public partial class MenuPageSaves : MonoBehaviour
{
    public int maxSaveFiles = 10;
    List<string> saveFiles = new List<string>();
    string currentSaveFileName;
    List<string> currentSaveFileBackups = new List<string>();
    public string action;
    public void OnNewGame() { action = "new"; SemiFunc.SaveFileCreate(); }
    public void OnLoadGame() { action = "load"; SemiFunc.SaveFileLoad(currentSaveFileName, currentSaveFileBackups); }
    public void OnGoBack() { action = "back"; if (MenuManager.instance != null) MenuManager.instance.PageCloseAll(); }
}

public partial class MenuPageLobby : MonoBehaviour { public bool started; public void ButtonStart() { started = true; } }

public partial class MenuSlider : MonoBehaviour { public Transform barPointer; void PointerLogic() { } }
public partial class MenuElementHover : MonoBehaviour { public bool isHovering { get; set; } }
public partial class MenuSliderPlayerMicGain : MonoBehaviour { }
public partial class MenuElementSliderPlayerMicGainSteam : MonoBehaviour { }
public partial class MenuPlayerListed : MonoBehaviour { }
public partial class MenuPlayerListedSteam : MonoBehaviour { }
public partial class EnergyUI : MonoBehaviour { void Update() { } }

public static partial class SemiFunc
{
    public static bool NoTextInputsActive() => ChatManager.instance == null || !ChatManager.instance.chatActive;
}
