/*
 * Adds tag queries, effect-flag queries and action-target conversion to ISEntity. Tag checks
 * branch on ActionTargetType: players use their own tag set, library cards use the card data's tag
 * cache, and other entities defer to their SCard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
 public static class ISEntityExtensions
 {
 /// determines whether the entity has all the tags
 public static bool HasTags (this ISEntity entity, IEnumerable<string> tags)
 {
  switch (entity.ActionTargetType)
  {
  case ActionTarget.Type.None:
   // An entity of type None passes only when no tags are requested. Count() walks the whole
   // sequence.
   return tags == null || tags.Count() == 0;
  case ActionTarget.Type.Player:
  {
   var player = entity as SPlayer;
   return tags == null || player.Tags.IsSupersetOf (tags); 
  }
  case ActionTarget.Type.LibraryCard:
   return TagCollection.HasTags (entity.CardData.TagCache, tags);
  }

  var scard = entity.SCard;
  if (scard != null)
   return scard.HasTags (tags);
  
  if (tags == null)
   return true;
  
  // Only the first element is needed: an entity without an SCard matches only a null or empty tag
  // list.
  using (var e = tags.GetEnumerator ())
   return e.MoveNext () == false;
 }

 /// determines whether the entity has the given tag
 public static bool HasTag (this ISEntity entity, string tag)
 {
  switch (entity.ActionTargetType)
  {
  case ActionTarget.Type.None:
   return false;
  case ActionTarget.Type.Player:
  {
   var player = entity as SPlayer;
   return player?.Tags != null && player.Tags.Contains (tag);
  }
  }

  // LibraryCard has no case here, so it is answered from SCard like the other non-player types.
  var scard = entity.SCard;
  return scard?.Tags != null && scard.Tags.Contains (tag);
 }

 public static ActionTarget[]   ToActionTargetArray (this IEnumerable<ISEntity> entities)
 {
  if (entities == null)
   return null;

  // The sequence is enumerated twice, once to count it and once to fill the array, so it must
  // yield the same items both times.
  var count = entities.Count ();
  // An empty input gives a one-element array holding ActionTarget.None, not an empty array.
  if (count == 0)
   return new[] { ActionTarget.None };

  var result = new ActionTarget[count];
  int i = 0;
  foreach (var e in entities)
   result[i++] = e.BuildActionTarget ();

  return result;
 }

 public static bool HasEffectFlag (this ISEntity sentity, CardEffectFlagSet flags)
 {
  var cardData = sentity.CardData;
  // Every bit in flags must be set. An entity without CardData has none set.
  return cardData != null && (sentity.Abilities.GetEffectFlags (cardData) & flags) == flags;
 }

 public static bool HasEffectFlag (this ISEntity sentity, CardEffectFlag flag)
 {
  return sentity.HasEffectFlag (new CardEffectFlagSet (flag));
 }
 }

}
