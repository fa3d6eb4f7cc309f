// Stand-in for the game's own classes (Assembly-CSharp): what the cart runner reaches beyond the carts (museum lasers, the big on-screen message, the run's level count). Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using UnityEngine;

public partial class MuseumLaserLogic : MonoBehaviour { public Transform laserBall1Transform, laserBall2Transform, laserHitPosTransform; }

public static partial class SemiFunc
{
    public static string bigMessage = "";
    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash) { bigMessage = message; }
    public static int RunGetLevelsCompleted() { return RunManager.instance != null ? RunManager.instance.levelsCompleted : 0; }
}
