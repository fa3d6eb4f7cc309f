// Stand-in for the game's own classes (Assembly-CSharp): the pause menu page, its buttons and the health HUD text, used by the pause menu's invite button and the extraction box screen. Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using TMPro;
using UnityEngine;

public partial class MenuPageEsc : MonoBehaviour { void Start() { } }

public partial class MenuButtonPopUp : MonoBehaviour { }

public partial class MenuButton : MonoBehaviour
{
    public string buttonTextString = "";
    internal string originalText = "";
    public MenuButtonPopUp menuButtonPopUp;
    internal Vector2 originalButtonPosition;
}

public partial class HealthUI : MonoBehaviour
{
    public static HealthUI instance;
    public TMP_Text Text;
    void Awake() { instance = this; }
}
