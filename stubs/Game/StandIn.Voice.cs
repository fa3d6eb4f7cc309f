// Stand-in driver for the game (Assembly-CSharp), voice: a player talking, the local player's
// microphone on his voice chat, and the microphone slider of the game's settings. Nothing in src/ calls it.
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

public static partial class StandIn
{
    // What the game measures of this player's voice chat (its clip loudness, with and without TTS).
    public static void Talk(PlayerAvatar a, float loudness) { a.voiceChat.clipLoudness = a.voiceChat.clipLoudnessNoTTS = loudness; }

    // The local player's microphone: his voice chat gets its own view, the game's WebRTC processing and
    // a recorder whose voice starts now (PhotonVoiceCreated runs, as when Photon Voice starts recording).
    public static LocalVoice Mic(PlayerAvatar a, bool floats = true)
    {
        var vc = a.voiceChat; var go = vc.gameObject;
        vc.photonView = go.AddComponent<PhotonView>(); vc.photonView.OwnerActorNr = a.photonView.OwnerActorNr;
        vc.webRtcAudioDsp = go.AddComponent<WebRtcAudioDsp>();
        vc.recorder = go.AddComponent<Recorder>();
        PlayerVoiceChat.instance = vc;
        return Photon.Pun.StandIn.StartVoice(vc.recorder, floats);
    }

    // The settings' microphone slider previewing a recording microphone; the clip holds what it hears.
    public static MenuSliderMicrophone MicSlider(float[] heard)
    {
        var s = new GameObject("Microphone Slider").AddComponent<MenuSliderMicrophone>();
        s.currentDeviceName = "Microphone";
        s.microphoneClip = Microphone.Start(s.currentDeviceName, true, 1, 48000);
        s.microphoneClip.SetData(heard, 0);
        return s;
    }
}
