using System;
using System.Collections.Generic;
#if UNITY_2019_2_OR_NEWER
using UnityEngine;
#endif
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
  public partial class ClientController : GlobalSingleton<ClientController> {

    #region Utility Classes

    private partial class StandaloneCrucibleContext : ISCrucibleContext {
        public void SendMessage (NetMessage message) {
            if (Json.Parse(Json.Write(message, Json.OptionFlags.DoNotMask), out NetMessage netMessage, Json.OptionFlags.None)) {
                Instance.crucibleNetMessages.Add(netMessage);
            }
        }
    }

    private class LeagueCacheEntry {
      public uint SequenceId;
      public LeagueInfo LeagueInfo;
    }

    #endregion  // Utility Classes

    #region Enums

    private enum GameState {
      Idle,
      StartingGame_SP,
      InGame
    }

    public enum MatchMakingEvent {
      MatchOnDeck,
      StatusUpdate,
      ReturnToQueue,
      Cancelled
    }

    #endregion  // Enums

  }

  public class MatchOnDeckUpdatedArgs : EventArgs {
      public readonly int PlayerTotal;

      public readonly int ReadyCount;

      public MatchOnDeckUpdatedArgs(int playerTotal, int readyCount) {
          PlayerTotal = playerTotal;
          ReadyCount = readyCount;
      }
  }

  public class SceneLoadArgs : EventArgs {
      public readonly string SceneName;

      public SceneLoadArgs(string sceneName) {
          SceneName = sceneName;
      }
  }

  internal class PanelBehavior {
    public EPanel Panel;
    public Action<bool, bool, object> Show;
    public Action<bool, bool> Hide;
    public HashSet<EPanel> Companions;
    public HashSet<EPanel> Cohabitable;
    public List<EPanel> Priors;

    public PanelBehavior(EPanel panel) {
        Panel = panel;
        Show = null;
        Hide = null;
        Companions = new HashSet<EPanel>();
        Cohabitable = new HashSet<EPanel>();
        Priors = new List<EPanel>();
    }
  }
}
