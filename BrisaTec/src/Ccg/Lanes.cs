/*
 * Holds one team's ordered lanes, indexed from 0. It gathers the creatures and enchantments that
 * fill those lanes and sends drag, selection and action-targeting events on to every lane.
 * Validate checks each lane against the simulation's SLanes and reports the first mismatch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class Lanes : MonoBehaviour
{
  public List<Lane> LaneList;
  public bool Back;

  /// <summary>
  /// Set only by Init, so IsSharedLane and the Validate messages need Init to have run.
  /// </summary>
  public Team Team { get; private set; }

  [Tooltip("Offset position for creatures")]
  public Vector3 LaneCreatureOffset = new Vector3( 0.00f, 0.00f, -0.03f );

  [Tooltip("Offset position in lanes for backline creatures")]
  public Vector3 LaneBacklineOffset = new Vector3( 0.00f, 0.10f, 0.00f );

  [Tooltip("Offset position for lane enchantments")]
  public Vector3 LaneEnchantmentOffset = new Vector3( 0.00f, 0.00f, -0.02f );

  #region Public interface

  public void Init(Team team, int laneCount)
  {
    Team = team;

    // Only checks that the configured list matches the expected lane count. Nothing is added or
    // removed to make it match.
    XDebug.Verify(LaneList.Count == laneCount);
  }

  public int Count { get { return LaneList.Count; } }
  /// <summary>
  /// Front and Back always disagree, since Front is derived from the serialized Back flag.
  /// </summary>
  public bool Front { get { return !Back; } }

  public bool IsSharedLane( int laneIndex )
  {
    return Team.IsSharedLane( laneIndex );
  }

  // -------------------------------------------------------------------------------------
  public IEnumerable<Creature> Creatures
  {
    get
    {
      // Lazy iteration in lane order that skips empty lanes. A lane whose creature changes between
      // steps is read at the time it is reached.
      foreach ( Lane lane in LaneList )
      {
        Creature creature = lane.CreatureInLane;
        if ( creature != null )
          yield return creature;
      }
    }
  }

  // -------------------------------------------------------------------------------------
  public IEnumerable<LaneEnchantment> LaneEnchantments
  {
    get
    {
      foreach (Lane lane in LaneList)
      {
        LaneEnchantment laneEnchantment = lane.Enchantment;
        if (laneEnchantment != null)
          yield return laneEnchantment;
      }
    }
  }

  // -------------------------------------------------------------------------------------
  public Lane Get(int index)
  {
    // Out-of-range indices, negatives included, give null without a verify failure, unlike
    // GetCreature and GetEnchantment.
    return (index >= 0 && index < LaneList.Count) ? LaneList[index] : null;
  }

  // -------------------------------------------------------------------------------------
  public Creature GetCreature(int index)
  {
    // A bad index fails the verify and gives null instead of throwing.
    return XDebug.Verify(index >= 0 && index < LaneList.Count) ? LaneList[index].CreatureInLane : null;
  }

  // -------------------------------------------------------------------------------------
  public LaneEnchantment GetEnchantment( int index )
  {
    return XDebug.Verify( index >= 0 && index < LaneList.Count ) ? LaneList[ index ].Enchantment : null;
  }

  // -------------------------------------------------------------------------------------
  public bool Contains( Lane lane )
  {
    // Compares by reference against this team's list, so a lane of the other team gives false.
    return LaneList.IndexOf( lane ) >= 0;
  }

  // -------------------------------------------------------------------------------------
  /// When the controller of the creature pick it up,
  /// let each lane know about the drag
  public void OnBeginDragCreature( Creature creature )
  {
    foreach ( Lane lane in LaneList )
      lane.OnBeginDragCreature( creature );
  }

  // -------------------------------------------------------------------------------------
  /// Inverse of @OnBeginDragCreature
  public void OnEndDragCreature( Creature creature )
  {
    foreach ( Lane lane in LaneList )
      lane.OnEndDragCreature( creature );
  }

  // -------------------------------------------------------------------------------------
  // Return true if we can play a spell on one of the lane
  public bool TryCreatureActionTargeting( Creature creature )
  {
    bool retval = false;

    // The |= operator does not short-circuit, so every lane gets the call even after one has
    // accepted. Example: results false, true, false give true.
    foreach ( Lane lane in LaneList )
      retval |= lane.TryCreatureActionTargeting( creature );
      
    return retval;
  }

  // -------------------------------------------------------------------------------------
  // Remove any action targeting FX in the lanes
  public void EndCreatureActionTargeting( Creature creature )
  {
    foreach ( Lane lane in LaneList )
      lane.EndCreatureActionTargeting( creature );  
  }


  // -------------------------------------------------------------------------------------
  /// When the controller of the creature select it,
  /// let each lane know about the selection.
  /// @returns the number of lanes which accepted the creature
  public int OnSelectCreature( Creature creature )
  {
    int retval = 0;
    // Sums each lane's count. Example: lanes returning 1, 0 and 1 give 2.
    foreach ( Lane lane in LaneList )
      retval += lane.OnSelectCreature( creature );

    return retval;
  }

  // -------------------------------------------------------------------------------------
  /// Inverse of @OnSelectCreature.
  public void OnUnselectCreature( Creature creature )
  {
    foreach ( Lane lane in LaneList )
      lane.OnUnselectCreature( creature );
  }

  // -------------------------------------------------------------------------------------
  /// Validate that the state of the lanes is in-line with
  /// what the simulation thinks it should be.
  public bool Validate( SLanes slanes )
  {
    // Loops over the presentation's lane count and asks the simulation for the same indices.
    for ( int i = 0; i < LaneList.Count; ++i )
    {

      SCreature screature = slanes.GetCreature( i );
      Creature creature = GetCreature( i );
      // A creature must be present on both sides or on neither. Otherwise the lane, team and both
      // descriptions are reported.
      if ( !XDebug.Verify( ( creature == null && screature == null ) || ( creature != null && screature != null ), "Creature in lane mismatch for {0} lane:{1} (Presentation:{2} Simulation:{3}", Team, i, creature == null ? "null" : creature.Desc, screature == null ? "null" : screature.Desc ) )
        return false;

      // Only creatures get a deeper per-lane check. Enchantments are compared by presence alone.
      if ( creature != null && !creature.Validate( screature, i ) )
        return false;

      SLaneEnchantment sLE = slanes.GetEnchantment(i);
      LaneEnchantment le = GetEnchantment(i);
      // The first mismatch found returns false, so later lanes go unchecked.
      if (!XDebug.Verify((le == null && sLE == null) || (le != null && sLE != null), "LaneEnchantment in lane mismatch for {0} lane:{1} (Presentation:{2} Simulation:{3}", Team, i, le == null ? "null" : le.Desc, sLE == null ? "null" : sLE.Desc))
        return false;
    }
    return true;
  }

  #endregion
}
}
