/*
 * Holds a player's saved progress on one achievement, keyed by its GUID. Clone copies all four
 * fields into a new instance.
 */
namespace BrisaTec.Ccg {
  using System;


  using UnityEngine;

  [Serializable]
  public class AchievementState {
    public GUID Guid;
    public long Progress;

    public int LevelCompleted;
    public int RewardClaimed;

    public AchievementState() { }
    public AchievementState(GUID guid) { this.Guid = guid; }

    public AchievementState Clone() { return new AchievementState(this.Guid) {Progress = this.Progress, LevelCompleted = this.LevelCompleted, RewardClaimed = this.RewardClaimed}; }
  }
}
