// Stand-in for the game's own classes (Assembly-CSharp): the level (generator, rooms, modules, truck and spawn points, extraction points, round and valuable directors). Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class Level : ScriptableObject { }

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    internal PhotonView PhotonView;
    public bool navMeshReady;
    void Awake() { Instance = this; }
    void Start() { }
    void GenerateDone() { Generated = true; }
    [PunRPC] void NavMeshSetupRPC() { navMeshReady = true; }
}

public partial class LevelPoint : MonoBehaviour { public RoomVolume Room; }

public partial class RoomVolume : MonoBehaviour
{
    public bool Truck, Extraction;
    internal bool Explored;
    public bool SetExplored() { if (Explored) return false; Explored = true; return true; }
}

public partial class Module : MonoBehaviour
{
    internal PhotonView photonView;
    public bool First, ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft,
        ConnectingTopRight, ConnectingTopLeft, ConnectingRightTop, ConnectingRightBot,
        ConnectingBottomRight, ConnectingBottomLeft, ConnectingLeftTop, ConnectingLeftBot;
    [PunRPC] void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    { ConnectingTop = _top; ConnectingBottom = _bottom; ConnectingRight = _right; ConnectingLeft = _left; First = _first; }
    [PunRPC] void ModuleConnectionSetMegaRPC(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot, bool _bottomRight, bool _bottomLeft, bool _leftTop, bool _leftBot, bool _first)
    {
        ConnectingTopRight = _topRight; ConnectingTopLeft = _topLeft; ConnectingRightTop = _rightTop; ConnectingRightBot = _rightBot;
        ConnectingBottomRight = _bottomRight; ConnectingBottomLeft = _bottomLeft; ConnectingLeftTop = _leftTop; ConnectingLeftBot = _leftBot; First = _first;
    }
}

public partial class TruckSafetySpawnPoint : MonoBehaviour { public static TruckSafetySpawnPoint instance; void Awake() { instance = this; } }
public partial class SpawnPoint : MonoBehaviour { public bool debug; }

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Haul, Extract, Warning, Success, Surplus, Cancel, Complete, Completed, Inactive }
    internal State currentState;
    public int haulGoal;
    internal int haulCurrent;
    internal float stateTimer;
    public GameObject extractionArea;
    public Transform safetySpawn;
    [PunRPC] void HaulGoalSetRPC(int value) { haulGoal = value; }
    [PunRPC] void StateSetRPC(State state) { currentState = state; }
}

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    internal List<GameObject> extractionPointList = new List<GameObject>();
    internal ExtractionPoint extractionPointCurrent;
    internal bool extractionPointActive, allExtractionPointsCompleted;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    internal int totalHaul;
    void Awake() { instance = this; }
    [PunRPC] void RequestExtractionPointActivationRPC(int _photonViewID, PhotonMessageInfo _info) { ExtractionPointActivateRPC(_photonViewID); }
    [PunRPC] void ExtractionPointActivateRPC(int _photonViewID)
    {
        PhotonView v = PhotonView.Find(_photonViewID);
        ExtractionPoint ep = v == null ? null : v.GetComponent<ExtractionPoint>();
        if (ep == null) return;
        extractionPointActive = true; extractionPointCurrent = ep; ep.currentState = ExtractionPoint.State.Active;
    }
    [PunRPC] void ExtractionCompletedAllRPC() { allExtractionPointsCompleted = true; extractionPointActive = false; }
}

public partial class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public bool setupDone;
    void Awake() { instance = this; }
    [PunRPC] void VolumesAndSwitchSetupRPC() { setupDone = true; }
}
