/*
 * Null-object implementation of ISEntity, exposed as one shared instance whose members all report
 * absence: invalid IID and GUID, -1 for player, team and lane, null card and card data, and type
 * None. Checksum and Print return the incoming value unchanged, so this entity adds nothing to a
 * running checksum.
 */
using System;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
 public class NullSEntity : ISEntity
 {
                public IID           Iid
 {
  get { return IID.Invalid; }
 }

 public string        Desc
 {
  get { return "SNullEntity"; }
 }

 public int GetPlayerIdx(SGame sgame)
 {
  return -1;
 }

 public int GetTeamIndex(SGame sgame)
 {
  return -1;
 }

         public bool          HasCard
 {
  get { return false; }
 }

 public SCard         SCard
 {
  get { return null; }
 }

 public GUID CardGuid
 {
  get { return GUID.Invalid; }
 }

 public CardData      CardData
 {
  get { return null; }
 }

 public SAbilities    Abilities
 {
  get { return default(SAbilities); }
 }

 public int Lane
 {
  get { return -1; }
 }

 public ActionTarget.Type ActionTargetType
 {
  get { return ActionTarget.Type.None; }
 }

 public ActionTarget BuildActionTarget()
 {
  return ActionTarget.None;
 }

 public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
 {}

 public bool HasEffectFlag(CardEffectFlagSet flags)
 {
  return false;
 }

 public uint Checksum(uint cur, ChecksumFlags checksumFlags)
 {
  return cur;
 }

 public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
 {
  return cur;
 }

 bool         ISEntity.ImplementsValuesStore
 {
  get { return false; }
 }

 SValueStore  ISEntity.ValueStoreImmutable
 {
  get { return default(SValueStore); }
 }

 SValueStore  ISEntity.ValueStoreMutable
 {
  get { return default(SValueStore); }
 }

 public override string ToString ()
 {
  return "NullSEntity";
 }

 /// <summary>
 /// The private constructor leaves Instance as the only object of this type.
 /// </summary>
 private NullSEntity () {}

 public static ISEntity Instance = new NullSEntity ();
 }

}
