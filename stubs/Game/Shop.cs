// Stand-in for the game's shop (Assembly-CSharp, not rebuilt): the item volumes the shop fills, the
// marker every item carries, and the shop manager, whose ShopInitialize the shelves patch.
using UnityEngine;

public partial class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
}

public partial class ItemAttributes : MonoBehaviour { }

public partial class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    void Awake() { instance = this; }
    // The game sets the shop up here, once its rooms stand; the stand-in does nothing.
    public void ShopInitialize() { }
}

public static partial class SemiFunc
{
    public enum itemVolume { upgrade, healthPack, large, medium, small, large_high }
    public enum itemSecretShopType { none }
}
