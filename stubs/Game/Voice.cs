// Stand-in for the game's own classes (Assembly-CSharp): voice chat and the microphone settings slider. Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections.Generic;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

public partial class PlayerVoiceChat
{
    public float voiceGain = 0.5f;
    internal WebRtcAudioDsp webRtcAudioDsp;
    internal float clipLoudness, clipLoudnessNoTTS;
    internal LocalVoice localVoice;
    void PhotonVoiceCreated(PhotonVoiceCreatedParams _params) { localVoice = _params == null ? null : _params.Voice; }
    void PhotonVoiceRemoved() { localVoice = null; }
    public void LocalVoiceReset() { localVoice = null; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public partial class MenuSliderMicrophone : MonoBehaviour
{
    internal AudioClip microphoneClip;
    internal string currentDeviceName = "";
    internal float micGain = 10f, micLevel;
    void Update() { if (microphoneClip != null) MicrophonePreviewRead(); }   // the preview meter, read every frame
    void MicrophonePreviewRead() { }
    void MicrophonePreviewStop() { micLevel = 0f; }
}

public partial class GameManager
{
    public Dictionary<string, float> playerMicrophoneSettings = new Dictionary<string, float>();
    public float PlayerMicrophoneSettingGet(string _steamID) { return _steamID != null && playerMicrophoneSettings.TryGetValue(_steamID, out float v) ? v : 0.5f; }
}
