using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    // The game tells a late joiner neither that the others finished loading (his loading screen
    // stays up) nor which voice belongs to whom. The host sends him, with the game's own messages,
    // each other player's "loading is over" and voice link, and the others his voice link.
    internal static class Vouch
    {
        private const string Loaded = "LoadingLevelAnimationCompletedRPC", VoiceLink = "UpdateMyPlayerVoiceChat";

        // "loading is over" plus the voice link of every other player, to the joiner; the number of players
        internal static int ForOthers(Player joiner)
        {
            if (joiner == null) return 0;
            int n = 0;
            foreach (PlayerAvatar p in Others(joiner)) { p.photonView.RPC(Loaded, joiner); n++; }
            VoicesToJoiner(joiner);
            return n;
        }

        // the joiner's voice linked to his avatar on every other game; the number of games
        internal static int VoiceToOthers(PlayerAvatar joinerAvatar, Player joiner)
        {
            int voice = VoiceOf(joinerAvatar);
            if (joiner == null || voice == 0 || joinerAvatar.photonView == null) return 0;
            int n = 0;
            foreach (Player to in PhotonNetwork.PlayerList)
                if (to != null && to.ActorNumber != joiner.ActorNumber) { joinerAvatar.photonView.RPC(VoiceLink, to, voice); n++; }
            return n;
        }

        // every other player's voice link, to the joiner; the number of players
        internal static int VoicesToJoiner(Player joiner)
        {
            if (joiner == null) return 0;
            int n = 0;
            foreach (PlayerAvatar p in Others(joiner))
            {
                int voice = VoiceOf(p);
                if (voice != 0) { p.photonView.RPC(VoiceLink, joiner, voice); n++; }
            }
            return n;
        }

        // the players with a network view other than the joiner
        private static IEnumerable<PlayerAvatar> Others(Player joiner)
        {
            foreach (PlayerAvatar p in Game.Players())
            {
                PhotonView v = p.photonView;
                if (v != null && v.Owner != null && v.Owner.ActorNumber != joiner.ActorNumber) yield return p;
            }
        }

        // The view id of a player's voice object: his own link, else the game's list by owner; 0 if none.
        private static int VoiceOf(PlayerAvatar p)
        {
            if (p == null) return 0;
            PlayerVoiceChat chat = p.voiceChat;
            int actor = p.photonView != null ? p.photonView.OwnerActorNr : 0;
            if (chat == null && actor != 0 && RunManager.instance != null && RunManager.instance.voiceChats != null)
                foreach (PlayerVoiceChat c in RunManager.instance.voiceChats)
                {
                    PhotonView cv = c != null ? c.GetComponent<PhotonView>() : null;
                    if (cv != null && cv.OwnerActorNr == actor) { chat = c; break; }
                }
            PhotonView view = chat != null ? chat.GetComponent<PhotonView>() : null;
            return view != null ? view.ViewID : 0;
        }
    }
}
