/*
 * Expression nodes for the card-game evaluator, each computing a value from an SActivationContext
 * passed by ref, most by wrapping a Subexpression and transforming its result. The entity-list
 * nodes filter or gather entities lazily, while EvalCanTarget and EvalIsNull return 1 or 0 as a
 * boolean. EvalStore writes a subexpression's value into the context's value store under a key,
 * and the EvalLoad nodes read it back by that same key, so the store must run first in the same
 * context, for example as an earlier statement of EvalStatements. The remaining nodes bridge
 * simulation entities and the selection to Unity scene objects.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[UnityEngine.Scripting.Preserve]
	internal class EvalExcludeEntity : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
	{
		[SerializeToJson]
		readonly IEval<ISEntity> ToExclude;

		EvalExcludeEntity() : base(null) { }
		/// <summary>
		/// Flags are the union of both inputs, so the node reacts to changes in the list as well as
		/// in the excluded entity.
		/// </summary>
		public override TriggerSet TriggerFlags	{ get { return Subexpression.TriggerFlags | ToExclude.TriggerFlags; } }
		public override TargetFlagSet TargetFlags	{ get { return Subexpression.TargetFlags | ToExclude.TargetFlags; } }

		public EvalExcludeEntity(IEval<IEnumerable<ISEntity>> subexpression, IEval<ISEntity> toExclude) : base(subexpression)
		{
			ToExclude	= toExclude;
		}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			// Both subexpressions are evaluated now, list first, because an iterator cannot take
			// the ref context; only the filtering is deferred until the result is enumerated.
			return InternalEvaluate(context, Subexpression.Evaluate(ref context), ToExclude.Evaluate(ref context));
		}

		private IEnumerable<ISEntity> InternalEvaluate(SActivationContext context, IEnumerable<ISEntity> entities, ISEntity toExclude)
		{
			// On interface types != compares references, so every occurrence of that exact
			// instance is dropped; a null toExclude drops null entries instead.
			foreach (var entity in entities)
				if (entity != toExclude) yield return entity;
		}
	}

	[UnityEngine.Scripting.Preserve]
	internal class EvalCreaturesInRange : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		[SerializeToJson]
		IEval<long> Range;

		/// <summary>
		/// These triggers are the events that can change which creatures occupy the lanes.
		/// </summary>
		public override TriggerSet		TriggerFlags	{ get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay,
			Trigger.Move, Trigger.ChangeController);
			} }
		public override TargetFlagSet	TargetFlags		{ get { return new TargetFlagSet(TargetFlag.Creature, TargetFlag.Owner, TargetFlag.Ally); }	}

		EvalCreaturesInRange() : base(null) { }

		public EvalCreaturesInRange(IEval<ISEntity> entity, IEval<long> range) : base(entity)
		{
			Range = range;
		}
		
		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			var target = Subexpression.Evaluate(ref context);
			long range = Range.Evaluate(ref context);
			
			if (target != null)
				return InternalEvaluate(context.sgame, target, (int)range);
			// A null target gives an empty array rather than null, so callers can always enumerate
			// the result.
			return new ISEntity[0];
		}
		
		IEnumerable<ISEntity> InternalEvaluate(SGame sgame, ISEntity target, int range)
		{
			int		rangeStart, rangeEndExcl;
			// Lanes are taken from the team of the player who owns the target, whatever side the
			// caller is on.
			SPlayer	sPlayer	= sgame.GetPlayer(target.GetPlayerIdx(sgame));
			var		team	= sPlayer.Team;
			
			SCardAbility.GetRange(team, target.Lane, range, out rangeStart, out rangeEndExcl);
			// The range from GetRange is half-open and is clamped here to the real lanes; for
			// example, a start of 1 and an end of 4 with 3 lanes visits lanes 1 and 2, while a
			// negative start fails the ii >= 0 test at once and yields nothing.
			for (int ii = rangeStart; ii >= 0 && ii < team.lanes.Count && ii < rangeEndExcl; ++ii)
			{
				var creature = team.lanes.GetCreature(ii);
				// Empty lanes and dead creatures are skipped.
				if (creature != null && creature.IsAlive)
					yield return creature;
			}
		}
	}

	//! Returns bool indicating whether the card can be targeted by the player, taking
	//! into account the player's faction; note that this is meant to be used for determining
	//! whether playing a card/ability is allowed - if the card TargetType is e.g. Ally while
	//! the target is Enemy (determined at runtime), then it won't be castable.
	[UnityEngine.Scripting.Preserve]
	internal class EvalCanTarget : EvalBase<long>
	{
		[SerializeToJson]
		TargetFlagSet CanTargetFlags;

		[SerializeToJson]
		int PlayerIndex;

		private EvalCanTarget() {}
		public EvalCanTarget(int playerIndex, TargetFlagSet targetFlags)
		{
			PlayerIndex = playerIndex;
			CanTargetFlags = targetFlags;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			// An invalid player index or a missing target means the target cannot be chosen, so
			// the result is 0.
			if (context.sgame.players.IsValidIdx(PlayerIndex) && context.STarget != null)
			{
				var player = context.sgame.players[PlayerIndex];
				if (XDebug.Verify(player != null))
				{
				var relation = context.sgame.GetRelation(player, context.STarget);
				// Both the relation (for example ally or enemy) and the target's type must be
				// allowed by the flags.
				if (CanTargetFlags.CanTargetRelation(relation) && CanTargetFlags.CanTargetType(context.STarget.ActionTargetType))
					return 1;
				}
			}
			return 0;
		}
	}

	[UnityEngine.Scripting.Preserve]
	internal class EvalIsNull : EvalBase<long>
	{
		[SerializeToJson]
		IEval Subexpression;

		public EvalIsNull() { }

		public EvalIsNull(IEval subexpression)
		{
			Subexpression = subexpression;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			var r = Subexpression.EvaluateUntyped(ref context);
			// Both a real null and the NullSEntity sentinel count as null and give 1.
			if (r == null || r == NullSEntity.Instance)
				return 1;
			return 0;
		}
	}

	[UnityEngine.Scripting.Preserve]
	internal class EvalStatements : EvalReduceBase
	{
		private EvalStatements() : base(null, null) {}

		public EvalStatements(IEval subexpression0, IEnumerable<IEval> subexpressions)
		: base(subexpression0, subexpressions)
		{
		}

		/// <summary>
		/// Keeps the newest value and drops the accumulated one, so reducing in order yields the
		/// last statement's value; earlier statements matter only through side effects such as
		/// EvalStore.
		/// </summary>
		override protected object Aggregate(object b, object p)
		{
			return p;
		}
	}

    [UnityEngine.Scripting.Preserve]
    internal class EvalStore<T> : EvalUnaryBase<T, T>
    {
        [SerializeToJson]
        string Key;

        public EvalStore() : base(null) { }
        public EvalStore(string key, IEval<T> subexpression) : base(subexpression)
        {
            Key = key;
        }
        
        public override T Evaluate(ref SActivationContext context)
        {
            var val = Subexpression.Evaluate(ref context);
            // Any earlier value under the same key is overwritten; the value is also returned so
            // the store can sit inside a larger expression.
            context.GetOrCreateValueStore()[Key] = val;
            return val;
        }
    }

    [UnityEngine.Scripting.Preserve]
    abstract internal class EvalLoadBase<T> : EvalBase<T>
    {
        abstract protected T Convert(object o);
        [SerializeToJson]
        string Key;

        /// <summary>
        /// Reading a stored value depends on no game event, hence no triggers.
        /// </summary>
        public override TargetFlagSet	TargetFlags		{ get { return TargetFlagPreset.Any; } }
        public override TriggerSet		TriggerFlags	{ get { return TriggerSet.None; } }
        
        protected EvalLoadBase() { Key = null; }
        public EvalLoadBase(string key)
        {
            XDebug.Verify(key != null);
            Key = key;
        }

        public override T Evaluate(ref SActivationContext context)
        {
            if (XDebug.Verify(!string.IsNullOrEmpty(Key)))
            {
                object val;
                if (XDebug.Verify(context.ValueStore != null))
                {
                    // A key whose stored value is null is treated like a missing key: a warning is
                    // logged and the default is returned.
                    if (XDebug.Verify(context.ValueStore.TryGetValue(Key, out val)) && val != null)
                        return Convert(val);
                    XDebug.LogWarning(@"Failed to get key: {0}. Available keys: {1}. GameId={2}; Actor:{3}; Ability:{4}",
                        Key, string.Join(", ", context.ValueStore.Keys.ToArray()), context.sgame.GameId, context.sactor, context.Ability);
                }
                else
                {
                    XDebug.LogWarning(@"Value store is null. Key={0}; GameId={1}; Actor:{2}; Ability:{3}",
                        Key, context.sgame.GameId, context.sactor, context.Ability);
                }
            }

            // Every failure ends here: 0 for long, null for string and entity.
            return default(T);
        }
    };

    [UnityEngine.Scripting.Preserve]
    internal class EvalLoadLong : EvalLoadBase<long>
    {
        EvalLoadLong () {}
        public EvalLoadLong(string key) : base(key) { }

        protected override long Convert(object o)
        {
            // Matching is on the exact runtime type, so any type not listed, such as a boxed enum,
            // falls through to 0. Floating values truncate toward zero (2.9f becomes 2, -2.9
            // becomes -2), and a ulong above long.MaxValue can wrap to a negative number.
            Type t = o.GetType();
            if (t == typeof(byte))
                return (byte)o;
            if (t == typeof(sbyte))
                return (sbyte)o;
            if (t == typeof(char))
                return (char)o;
            if (t == typeof(short))
                return (short)o;
            if (t == typeof(ushort))
                return (ushort)o;
            if (t == typeof(int))
                return (int)o;
            if (t == typeof(uint))
                return (uint)o;
            if (t == typeof(long))
                return (long)o;
            if (t == typeof(ulong))
                return (long)(ulong)o;
            if (t == typeof(float))
                return (long)(float)o;
            if (t == typeof(double))
                return (long)(double)o;
            if (t == typeof(Decimal))
                return (long)(Decimal)o;

            return 0;
        }
    };

    [UnityEngine.Scripting.Preserve]
    internal class EvalLoadString : EvalLoadBase<string>
    {
        EvalLoadString() {}
        public EvalLoadString(string key) : base(key) { }

        protected override string Convert(object o)
        {
            // Uses the value's own text form, so a stored int 5 becomes "5".
            return o == null ? null : o.ToString();
        }
    };

    [UnityEngine.Scripting.Preserve]
    internal class EvalLoadEntity : EvalLoadBase<ISEntity>
    {
        EvalLoadEntity() {}
        public EvalLoadEntity(string key) : base(key) { }

        protected override ISEntity Convert(object o)
        {
            // A value of another type logs through Verify, and the as cast then returns null.
            XDebug.Verify(o is ISEntity, "Failed to convert {0} into ISEntity", o);
            return o as ISEntity;
        }
    };

    [UnityEngine.Scripting.Preserve]
    internal class EvalSelectedEntity : EvalBase<IEntity>
    {
        public override IEntity Evaluate(ref SActivationContext context)
        {
            // Reads the global selection of the front player, not the activation context, so the
            // result does not depend on the context.
            if (SelectionController.FrontPlayer == null)
                return null;

            return SelectionController.FrontPlayer.SelectedObject as IEntity;
        }
    };

    [UnityEngine.Scripting.Preserve]
    internal class EvalSlowFindGameObjectByName : EvalBase<GameObject>
    {
        [SerializeToJson]
        string ObjectName;

        public EvalSlowFindGameObjectByName(string objectName)
        {
            ObjectName = objectName;
        }
        
        public override GameObject Evaluate(ref SActivationContext context)
        {
            object val;
            GameObject go;
            
            var vs = context.ValueStore;
            // A GameObject stored under ObjectName is used first; a missing store, a missing key
            // or a value of another type falls back to the slow scene search, which includes
            // inactive objects. The found object is not written back to the store.
            if ((vs == null || !vs.TryGetValue(ObjectName, out val) ||
                (go = val as GameObject) == null))
            {
                go = GameObjectUtil.SlowFindByNameIncludeInactive(ObjectName);
            }            

            return go;
        }
    };

    [UnityEngine.Scripting.Preserve]
    internal class EvalSEntityToEntity<TEntity> : EvalUnaryBase<ISEntity, TEntity> where TEntity : class, IEntity
    {       
        EvalSEntityToEntity() : base(null) {}
        public EvalSEntityToEntity(IEval<ISEntity> subexpression) : base(subexpression) {}
        
        public override TEntity Evaluate(ref SActivationContext context)
        {
            var e = Subexpression.Evaluate(ref context);
            // A null input returns default, which is null since TEntity is a class.
            if (XDebug.Verify(e != null))
                return GameController.Instance.TryGetEntity<TEntity>(e);
            return default(TEntity);
        }
    }; 

    [UnityEngine.Scripting.Preserve]
    internal class EvalSEntityToEntity : EvalSEntityToEntity<IEntity>
    {
        EvalSEntityToEntity() : base(null) {}
        public EvalSEntityToEntity(IEval<ISEntity> subexpression) : base(subexpression) {}
    }

    [UnityEngine.Scripting.Preserve]
    internal class EvalGetGameObject : EvalUnaryBase<IEntity, GameObject>
    {
        EvalGetGameObject() : base(null) {}
        public EvalGetGameObject(IEval<IEntity> subexpression) : base(subexpression) {}

        public override GameObject Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // A null entity or a null MonoBehaviour returns null instead of a GameObject.
            if (XDebug.Verify(entity != null))
            {
                var mono = entity.ToMonoBehaviour();
                if (XDebug.Verify(mono != null))
                    return mono.gameObject;
            }
            return null;
        }
    }
}
