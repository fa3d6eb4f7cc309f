// Stand-in for the game's own classes (Assembly-CSharp): the round (extraction points, round director, charging station). Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using Photon.Pun;

public partial class ExtractionPoint
{
    public bool isLocked, haulGoalFetched;
    public void OnClick()
    {
        if (isLocked || currentState != State.Idle) return;
        StateSet(State.Haul);
        RoundDirector rd = RoundDirector.instance;
        if (rd != null) { rd.extractionPointCurrent = this; rd.extractionPointActive = true; }
    }
    public void StateSet(State state) { currentState = state; }
    public void HaulGoalSet(int value) { haulGoal = value; haulGoalFetched = true; }
    [PunRPC] public void ExtractionPointSurplusRPC(int surplus, PhotonMessageInfo _info) { if (RoundDirector.instance != null) RoundDirector.instance.extractionPointSurplus = surplus; }
}

public partial class RoundDirector
{
    public int currentHaul;
    public int extractionPointSurplus;
}

public partial class ChargingStation
{
    public static ChargingStation instance;
    void Awake() { instance = this; }
    public int chargeTotal = 100;
}
