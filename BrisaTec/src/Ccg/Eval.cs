/*
 * Defines an expression tree of evaluator nodes that compute long, string or entity values from an
 * SActivationContext, together with static helpers that walk and simplify such trees. Each node
 * keeps its children in readonly fields marked for JSON serialization and computes its value by
 * evaluating those children on demand. TriggerFlags and TargetFlags are built the same way,
 * bottom-up, by OR-ing the flags of the children. Booleans are encoded as longs, where 0 is false
 * and any other value is true, and the comparison and logic nodes return exactly 1 or 0. The
 * static helpers reach a node's children by reflection on the field names Subexpression, A and B,
 * so renaming those fields changes what the helpers can see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Static helpers over evaluator trees. Both find child nodes by reflecting on non-public
    /// instance fields, not through IEval, so they only see children held in the fields they name.
    /// </summary>
    internal static class Eval
    {
        /// <summary>
        ///     Walks the evaluator tree (recursively, depth first), calling the visitor
        ///     function on each node. There are no guarantees about the actual visiting order
        /// </summary>
        /// <param name="eval">Root node of the tree (a node may be null)</param>
        /// <param name="visitor">Function to call on each node</param>
        public static void WalkTree(IEval eval, Action<IEval> visitor)
        {
            // A null root, or a null child reached further down, ends that branch without calling
            // the visitor.
            if (eval == null)
                return;

            // The visitor sees a node before any of its children, so it runs on the root first.
            visitor(eval);

            Type evalType = eval.GetType();

            // The base-type checks are tried in order and the first match wins. A node type that
            // matches none of them is itself visited, but its children are not walked.
            Type unaryBase = evalType.FindAncestorGenericType(typeof(EvalUnaryBase<,>));
            if (unaryBase != null)
            {
                // The field is looked up on the matched generic base type, where it is declared,
                // not on the concrete node type.
                WalkTreeVisitField(eval, unaryBase, "Subexpression", visitor);
                return;
            }

            Type binOpBase;
            if ((binOpBase = evalType.FindAncestorGenericType(typeof(EvalBinOpBase<>))) != null)
            {
                // A is visited before B, so left operands are walked before right ones.
                WalkTreeVisitField(eval, binOpBase, "A", visitor);
                WalkTreeVisitField(eval, binOpBase, "B", visitor);
                return;
            }

            Type binOpBase2;
            // The three-parameter base with typed operands is a distinct generic type definition
            // from the one-parameter base, so it needs its own check.
            if ((binOpBase2 = evalType.FindAncestorGenericType(typeof(EvalBinOpBase<,,>))) != null)
            {
                WalkTreeVisitField(eval, binOpBase2, "A", visitor);
                WalkTreeVisitField(eval, binOpBase2, "B", visitor);
            }
        }

        private static void WalkTreeVisitField(IEval eval, Type evalType, string fieldName, Action<IEval> visitor)
        {
            const BindingFlags InstanceAndNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
            
            // NonPublic is required because the child fields are protected. A missing field fails
            // the verification and that child is skipped.
            var field = evalType.GetField(fieldName, InstanceAndNonPublic);
            if (XDebug.Verify(field != null))
            {
                // The 'as' cast yields null for a field value that is not an IEval, and such a
                // value is treated like a null child.
                var subeval = field.GetValue(eval) as IEval;
                if (XDebug.Verify(subeval != null))
                    WalkTree(subeval, visitor);
            }
        }

        /// <summary>
        ///     Simplifies the eval expression tree
        /// </summary>
        /// <param name="eval">Root node of the tree</param>
        /// <returns>Simplified eval tree</returns>
        public static IEval<long> Simplify(IEval<long> eval)
        {
            // Folding covers addition and subtraction only; any other root node is returned as it
            // is.
            return SimplifyAddSubtract(eval);
        }
        
        #region AddSubtract
        /// <summary>
        /// Folds constant additions and subtractions bottom-up. Children are simplified first. A
        /// node whose two simplified operands are both EvalConstant&lt;long&gt; becomes a single
        /// constant. If only some operands changed, a new node of the same kind is built around
        /// them. If nothing changed, the original instance is returned. Example: Add(2, Subtract(5,
        /// 3)) first turns Subtract into Constant 2, then folds to Constant 4. The recursion only
        /// passes through Add and Subtract nodes, so constants beneath any other node type are left
        /// unfolded.
        /// </summary>
        private static IEval<long> SimplifyAddSubtract(IEval<long> eval)
        {
            var result = eval;

            if (eval != null)
            {
                // EvalAdd and EvalSubtract are sibling classes, so at most one of these casts
                // succeeds and at most one of the blocks below runs.
                var add = eval as EvalAdd;
                var subtract = eval as EvalSubtract;

                if (add != null)
                {
                    // Reads the operands from the protected fields A and B. GetField with
                    // NonPublic on the concrete type also returns protected fields inherited from
                    // the base class.
                    var operandA = GetSubexpression(add, add.GetType(), "A") as IEval<long>;
                    var operandB = GetSubexpression(add, add.GetType(), "B") as IEval<long>;

                    // If an operand is missing or is not a long-valued evaluator, the node is kept
                    // unchanged.
                    if (operandA != null && operandB != null)
                    {
                        var simplifiedA = SimplifyAddSubtract(operandA);
                        var simplifiedB = SimplifyAddSubtract(operandB);

                        var constantA = simplifiedA as EvalConstant<long>;
                        var constantB = simplifiedB as EvalConstant<long>;

                        if (constantA != null && constantB != null)
                        {
                            // A default context is enough here because constants ignore it.
                            var c = new SActivationContext();
                            result = new EvalConstant<long>(constantA.Evaluate(ref c) + constantB.Evaluate(ref c));
                        }
                        else if (operandA != simplifiedA || operandB != simplifiedB)
                        {
                            // A new node is built because A and B are readonly. The != checks
                            // compare references, so they only detect that the recursion returned
                            // a different node.
                            result = new EvalAdd(simplifiedA, simplifiedB);
                        }
                    }
                }

                if (subtract != null)
                {
                    var operandA = GetSubexpression(subtract, subtract.GetType(), "A") as IEval<long>;
                    var operandB = GetSubexpression(subtract, subtract.GetType(), "B") as IEval<long>;

                    if (operandA != null && operandB != null)
                    {
                        var simplifiedA = SimplifyAddSubtract(operandA);
                        var simplifiedB = SimplifyAddSubtract(operandB);

                        var constantA = simplifiedA as EvalConstant<long>;
                        var constantB = simplifiedB as EvalConstant<long>;

                        if (constantA != null && constantB != null)
                        {
                            var c = new SActivationContext();
                            // Operand order matters: Subtract(5, 3) folds to Constant 2, while
                            // Subtract(3, 5) folds to Constant -2.
                            result = new EvalConstant<long>(constantA.Evaluate(ref c) - constantB.Evaluate(ref c));
                        }
                        else if (operandA != simplifiedA || operandB != simplifiedB)
                        {
                            result = new EvalSubtract(simplifiedA, simplifiedB);
                        }
                    }
                }
            }

            return result;
        }
        #endregion AddSubtract

        /// <summary>
        /// Same reflection lookup as WalkTreeVisitField, but it returns the child instead of
        /// walking it. Returns null when the field is missing or its value is not an IEval.
        /// </summary>
        private static IEval GetSubexpression(IEval eval, Type evalType, string fieldName)
        {
            const BindingFlags InstanceAndNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;

            var field = evalType.GetField(fieldName, InstanceAndNonPublic);
            if (XDebug.Verify(field != null))
                return field.GetValue(eval) as IEval;

            return null;
        }
    }

    /// <summary>
    /// Base for leaf nodes without children. By default a leaf reports no triggers and no targets,
    /// and subclasses that read context state override this. [Preserve] keeps Unity's managed code
    /// stripping from removing the type.
    /// </summary>
    [Preserve]
    internal abstract class EvalBase : IEval
    {
        public abstract object EvaluateUntyped(ref SActivationContext context);

        public virtual TriggerSet TriggerFlags { get { return TriggerSet.None; } }
        public virtual TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }
    }

    /// <summary>
    /// Adds a typed Evaluate. EvaluateUntyped forwards to it and boxes value-type results such as
    /// long.
    /// </summary>
    [Preserve]
    internal abstract class EvalBase<TResult> : EvalBase, IEval<TResult>
    {
        public abstract TResult Evaluate(ref SActivationContext context);

        public override object EvaluateUntyped(ref SActivationContext context)
        {
            return Evaluate(ref context);
        }
    }
    
    /// <summary>
    /// Base for nodes with a single child held in Subexpression. The flag properties forward that
    /// child's flags, so they need it to be non-null.
    /// </summary>
    [Preserve]
    internal abstract class EvalUnaryBase<TEval, TResult> : IEval<TResult>
    {
        [SerializeToJson]
        protected readonly IEval<TEval> Subexpression;

        protected EvalUnaryBase(IEval<TEval> subexpression)
        {
            Subexpression = subexpression;
        }

        public virtual TriggerSet TriggerFlags { get { return Subexpression.TriggerFlags; } }
        public virtual TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

        public abstract TResult Evaluate(ref SActivationContext context);

        public object EvaluateUntyped(ref SActivationContext context)
        {
            return Evaluate(ref context);
        }
    }

    /// <summary>
    /// Binary base whose operands are untyped IEval. A node's flags are the union of both operands'
    /// flags. WalkTree recognises this base separately from the three-parameter one.
    /// </summary>
    [Preserve]
    internal abstract class EvalBinOpBase<TResult> : IEval<TResult>
    {
        [SerializeToJson]
        protected readonly IEval A;
        [SerializeToJson]
        protected readonly IEval B;

        public virtual TriggerSet TriggerFlags { get { return A.TriggerFlags | B.TriggerFlags; } }
        public virtual TargetFlagSet TargetFlags { get { return A.TargetFlags | B.TargetFlags; } }

        protected EvalBinOpBase(IEval a, IEval b)
        {
            A = a;
            B = b;
        }

        public abstract TResult Evaluate(ref SActivationContext context);

        public object EvaluateUntyped(ref SActivationContext context)
        {
            return Evaluate(ref context);
        }
    }

    /// <summary>
    /// Binary base with typed operands, used by every arithmetic, comparison and logic node below.
    /// </summary>
    [Preserve]
    internal abstract class EvalBinOpBase<TA,TB,TResult> : IEval<TResult>
    {
        [SerializeToJson]
        protected readonly IEval<TA> A;
        [SerializeToJson]
        protected readonly IEval<TB> B;

        public virtual TriggerSet TriggerFlags { get { return A.TriggerFlags | B.TriggerFlags; } }
        public virtual TargetFlagSet TargetFlags { get { return A.TargetFlags | B.TargetFlags; } }

        protected EvalBinOpBase(IEval<TA> a, IEval<TB> b)
        {
            A = a;
            B = b;
        }

        public abstract TResult Evaluate(ref SActivationContext context);

        public object EvaluateUntyped(ref SActivationContext context)
        {
            return Evaluate(ref context);
        }
    }
    
    /// <summary>
    /// Leaf that returns a fixed value. Simplify creates these when it folds, and it only folds
    /// operands of this type.
    /// </summary>
    [Preserve]
    internal class EvalConstant<T> : EvalBase<T>
    {
        [SerializeToJson]
        private readonly T Value;

        /// <summary>
        /// Leaves Value at default(T), for example 0 for long or null for string.
        /// </summary>
        public EvalConstant() {}

        public EvalConstant(T value)
        {
            Value = value;
        }

        public override T Evaluate(ref SActivationContext context)
        {
            return Value;
        }
    }

    [Preserve]
    internal class EvalAdd : EvalBinOpBase<long, long, long>
    {
        /// <summary>
        /// Leaves both operands null, so A and B have to be filled in before the node is evaluated
        /// or its flags are read.
        /// </summary>
        private EvalAdd() : base(null, null) { }

        public EvalAdd(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            // A is evaluated before B, which matters when both draw from the game's random
            // generator.
            return A.Evaluate(ref context) + B.Evaluate(ref context);
        }
    }

    [Preserve]
    internal class EvalSubtract : EvalBinOpBase<long, long, long>
    {
        private EvalSubtract() : base(null, null) { }

        public EvalSubtract(IEval<long> a, IEval<long> b) : base(a,b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            return A.Evaluate(ref context) - B.Evaluate(ref context);
        }
    }

    [Preserve]
    internal class EvalMultiply : EvalBinOpBase<long, long, long>
    {
        private EvalMultiply() : base(null, null) { }

        public EvalMultiply (IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            return A.Evaluate(ref context) * B.Evaluate(ref context);
        }
    }

    [Preserve]
    internal class EvalDivide : EvalBinOpBase<long, long, long>
    {
        private EvalDivide() : base(null, null) { }

        public EvalDivide (IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            // Both operands are evaluated even when the divisor turns out to be zero.
            var aVal = A.Evaluate(ref context);
            var bVal = B.Evaluate(ref context);
            // A zero divisor fails verification, with the dividend in the message, and the node
            // yields 0 instead of throwing. Otherwise division truncates toward zero: -7 / 2 gives
            // -3.
            if (XDebug.Verify(bVal != 0, "Dividing {0} by 0", aVal))
                return aVal / bVal;

            return 0;
        }
    }

    [Preserve]
    internal class EvalModulo : EvalBinOpBase<long, long, long>
    {
        private EvalModulo() : base(null, null) { }

        public EvalModulo (IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            var aVal = A.Evaluate(ref context);
            var bVal = B.Evaluate(ref context);

            // The remainder takes the sign of the dividend: -7 % 3 gives -1 and 7 % -3 gives 1. A
            // zero divisor yields 0 after failing verification.
            if (XDebug.Verify(bVal != 0, "Modulo {0} by 0", aVal))
                return aVal % bVal;

            return 0;
        }
    }

    [Preserve]
    internal class EvalEqualsEquals : EvalBinOpBase<long, long, long>
    {
        private EvalEqualsEquals () : base(null, null) {}

        public EvalEqualsEquals(IEval<long> a, IEval<long> b) : base(a, b) {}

        /// <summary>
        /// Factory that returns the new node typed as plain IEval.
        /// </summary>
        public static IEval Create(IEval<long> a, IEval<long> b)
        {
            return new EvalEqualsEquals(a, b);
        }

        public override long Evaluate(ref SActivationContext context)
        {
            // Returns 1 when the values are equal and 0 otherwise, matching the long-encoded
            // booleans read by EvalNot, EvalBoolAnd and EvalIfThenElse.
            return A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalEqualsEqualsString : EvalBinOpBase<string, string, long>
    {
        private EvalEqualsEqualsString () : base(null, null) {}

        public EvalEqualsEqualsString(IEval<string> a, IEval<string> b) : base(a, b) {}

        public static IEval Create(IEval<string> a, IEval<string> b)
        {
            return new EvalEqualsEqualsString(a, b);
        }

        public override long Evaluate(ref SActivationContext context)
        {
            // String == compares contents ordinally, not references, and two null strings count as
            // equal.
            return A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalEqualsEqualsSEntity : EvalBinOpBase<ISEntity, ISEntity, long>
    {
        private EvalEqualsEqualsSEntity () : base(null, null) {}

        public EvalEqualsEqualsSEntity(IEval<ISEntity> a, IEval<ISEntity> b) : base(a, b) {}

        public static IEval Create(IEval<ISEntity> a, IEval<ISEntity> b)
        {
            return new EvalEqualsEqualsSEntity(a, b);
        }

        public override long Evaluate(ref SActivationContext context)
        {
            // == on the ISEntity interface compares references, so two distinct objects that
            // describe the same entity are not equal.
            return A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalNotEquals : EvalBinOpBase<long, long, long>
    {
        private EvalNotEquals () : base(null, null) {}

        public EvalNotEquals(IEval<long> a, IEval<long> b) : base(a, b) {}

        public static IEval Create(IEval<long> a, IEval<long> b)
        {
            return new EvalNotEquals(a, b);
        }

        public override long Evaluate(ref SActivationContext context)
        {
            // The inverse of EvalEqualsEquals: returns 1 when the values differ.
            return A.Evaluate(ref context) != B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalNotEqualsString : EvalBinOpBase<string, string, long>
    {
        private EvalNotEqualsString () : base(null, null) {}

        public EvalNotEqualsString(IEval<string> a, IEval<string> b) : base(a, b) {}

        public static IEval Create(IEval<string> a, IEval<string> b)
        {
            return new EvalNotEqualsString(a, b);
        }

        public override long Evaluate(ref SActivationContext context)
        {
            // Compares string contents, not references, and returns 1 when they differ.
            return A.Evaluate(ref context) != B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalNotEqualsSEntity : EvalBinOpBase<ISEntity, ISEntity, long>
    {
        private EvalNotEqualsSEntity () : base(null, null) {}

        public EvalNotEqualsSEntity(IEval<ISEntity> a, IEval<ISEntity> b) : base(a, b) {}

        public static IEval Create(IEval<ISEntity> a, IEval<ISEntity> b)
        {
            return new EvalNotEqualsSEntity(a, b);
        }

        public override long Evaluate(ref SActivationContext context)
        {
            // Compares references and returns 1 when A and B are different objects.
            return A.Evaluate(ref context) != B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalLessThan : EvalBinOpBase<long, long, long>
    {
        private EvalLessThan() : base(null, null) { }

        public EvalLessThan(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            // Signed comparison that returns 1 or 0. The other ordering nodes below work the same
            // way.
            return A.Evaluate(ref context) < B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalLessThanEquals : EvalBinOpBase<long, long, long>
    {
        private EvalLessThanEquals() : base(null, null) { }

        public EvalLessThanEquals(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            return A.Evaluate(ref context) <= B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalGreaterThan : EvalBinOpBase<long, long, long>
    {
        private EvalGreaterThan() : base(null, null) { }

        public EvalGreaterThan(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            return A.Evaluate(ref context) > B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalGreaterThanEquals : EvalBinOpBase<long, long, long>
    {
        private EvalGreaterThanEquals() : base(null, null) { }

        public EvalGreaterThanEquals(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            return A.Evaluate(ref context) >= B.Evaluate(ref context) ? 1 : 0 ;
        }
    }

    [Preserve]
    internal class EvalBoolOr : EvalBinOpBase<long, long, long>
    {
        private EvalBoolOr() : base(null, null) { }

        public EvalBoolOr (IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            // Short-circuits: when A is non-zero, B is not evaluated, so any random draw inside B
            // is skipped. The result is normalised: A=5 with B=0 gives 1, not 5.
            return A.Evaluate(ref context) != 0 || B.Evaluate(ref context) != 0 ? 1 : 0;
        }
    }

    [Preserve]
    internal class EvalBoolAnd : EvalBinOpBase<long, long, long>
    {
        private EvalBoolAnd() : base(null, null) { }

        public EvalBoolAnd (IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context)
        {
            // When A is zero, B is not evaluated. Otherwise both must be non-zero for the result
            // to be 1.
            return A.Evaluate(ref context) != 0 && B.Evaluate(ref context) != 0 ? 1 : 0;
        }
    }

    /// <summary>
    /// Conditional node: only the chosen branch is evaluated, but the flag properties report the
    /// union of all three children.
    /// </summary>
    [Preserve]
    internal class EvalIfThenElse<TResult> : IEval<TResult>
    {
        [SerializeToJson]
        private readonly IEval<long> Condition;
        [SerializeToJson]
        private readonly IEval<TResult> A;
        [SerializeToJson]
        private readonly IEval<TResult> B;

        public TriggerSet TriggerFlags { get { return Condition.TriggerFlags | A.TriggerFlags | B.TriggerFlags; } }
        public TargetFlagSet TargetFlags { get { return Condition.TargetFlags | A.TargetFlags | B.TargetFlags; } }

        public EvalIfThenElse() {}

        public EvalIfThenElse(IEval<long> condition, IEval<TResult> a, IEval<TResult> b)
        {
            Condition = condition;
            A = a;
            B = b;
        }

        public TResult Evaluate(ref SActivationContext context)
        {
            // A zero condition selects B. Any other value, negatives included, selects A.
            return Condition.Evaluate(ref context) == 0 ? B.Evaluate(ref context) : A.Evaluate(ref context) ;
        }

        public object EvaluateUntyped(ref SActivationContext context)
        {
            return Evaluate(ref context);
        }
    }

    /// <summary>
    /// Limits Value to the range given by Min and Max, using the Clamp extension.
    /// </summary>
    [Preserve]
    internal class EvalClamp : IEval<long>
    {
        [SerializeToJson]
        private readonly IEval<long> Value;
        [SerializeToJson]
        private readonly IEval<long> Min;
        [SerializeToJson]
        private readonly IEval<long> Max;

        public TriggerSet TriggerFlags { get { return Value.TriggerFlags | Min.TriggerFlags | Max.TriggerFlags; } }
        public TargetFlagSet TargetFlags { get { return Value.TargetFlags | Min.TargetFlags | Max.TargetFlags; } }

        private EvalClamp() {}

        public EvalClamp(IEval<long> value, IEval<long> min, IEval<long> max)
        {
            Value = value;
            Min = min;
            Max = max;
        }

        public long Evaluate(ref SActivationContext context)
        {
            // All three children are evaluated on every call, in the order value, min, max.
            return Value.Evaluate(ref context).Clamp(Min.Evaluate(ref context), Max.Evaluate(ref context));
        }

        public object EvaluateUntyped(ref SActivationContext context)
        {
            return Evaluate(ref context);
        }
    }

    /// <summary>
    /// Integer drawn from the game's random generator between the evaluated Min and Max. While
    /// previewing, the stored Preview value is returned instead.
    /// </summary>
    [Preserve]
    internal class EvalRandomInt : IEval<long>
    {
        [SerializeToJson]
        private readonly IEval<long> Min;
        [SerializeToJson]
        private readonly IEval<long> Max;
        [SerializeToJson]
        private readonly long Preview;  // what a result of the random number generation was during the preview

        public TriggerSet TriggerFlags { get { return Min.TriggerFlags | Max.TriggerFlags; } }
        public TargetFlagSet TargetFlags { get { return Min.TargetFlags | Max.TargetFlags; } }

        private EvalRandomInt() {}

        public EvalRandomInt(IEval<long> min, IEval<long> max, long preview)
        {
            Min = min;
            Max = max;
            Preview = preview;
        }

        public long Evaluate(ref SActivationContext context)
        {
            // Without a game, or while the game is a preview, Min and Max are not evaluated and no
            // random number is consumed.
            if (context.sgame == null || context.sgame.IsPreview)
                return Preview;

            // Draws from the generator held on the game, so each evaluation advances it, and the
            // number and order of evaluations affect every later draw.
            return context.sgame.rng.GenerateLong(Min.Evaluate(ref context), Max.Evaluate(ref context));
        }

        public object EvaluateUntyped(ref SActivationContext context)
        {
            return Evaluate(ref context);
        }
    }

    [Preserve]
    internal class EvalUnaryMinus : EvalUnaryBase<long, long>
    {
        private EvalUnaryMinus() : this(null) { }

        public EvalUnaryMinus(IEval<long> subexpression) : base(subexpression) {}

        public override long Evaluate(ref SActivationContext context)
        {
            // Arithmetic negation of the child's value.
            return -Subexpression.Evaluate(ref context);
        }
    }

    [Preserve]
    internal class EvalNot : EvalUnaryBase<long, long>
    {
        private EvalNot() : this(null) { }

        public EvalNot(IEval<long> subexpression) : base(subexpression) {}

        public override long Evaluate(ref SActivationContext context)
        {
            // Maps 0 to 1 and any non-zero value to 0; for example, Not(7) gives 0.
            return Subexpression.Evaluate(ref context) != 0 ? 0 : 1;
        }
    }

    /// <summary>
    /// Left fold over a list of children. It starts from Subexpression0 and combines each further
    /// child through Aggregate, in array order. The flag properties take the union over all
    /// children.
    /// </summary>
    [Preserve]
    internal abstract class EvalReduceBase<TBase, TParam> : IEval<TBase>
    {
        [SerializeToJson]
        private readonly IEval<TBase> Subexpression0;
        [SerializeToJson]
        private readonly IEval<TParam>[] Subexpressions;

        public TriggerSet TriggerFlags { get {
            var result = Subexpression0.TriggerFlags;
            foreach (var subexpr in Subexpressions)
                result |= subexpr.TriggerFlags;
            
            return result;
        } }

        public TargetFlagSet TargetFlags { get {
            var result = Subexpression0.TargetFlags;
            foreach (var subexpr in Subexpressions)
                result |= subexpr.TargetFlags;
            
            return result;
        } }

        public EvalReduceBase(IEval<TBase> subexpression0, IEnumerable<IEval<TParam>> subexpressions)
        {
            Subexpression0 = subexpression0;
            // ToArray copies the sequence, so later changes to the caller's collection do not
            // alter the node.
            Subexpressions = subexpressions.ToArray();
        }

        protected abstract TBase Aggregate(TBase b, TParam param);

        public TBase Evaluate(ref SActivationContext context)
        {
            // With an empty list, the result is simply Subexpression0's value.
            var result = Subexpression0.Evaluate(ref context);
            
            foreach (var subexpr in Subexpressions)
                result = Aggregate(result, subexpr.Evaluate(ref context));

            return result;
        }

        public object EvaluateUntyped(ref SActivationContext context)
        {
            return Evaluate(ref context);
        }
    }

    /// untyped implementation only
    [Preserve]
    internal abstract class EvalReduceBase : IEval
    {
        [SerializeToJson]
        private readonly IEval Subexpression0;
        [SerializeToJson]
        private readonly IEval[] Subexpressions;

        public TriggerSet TriggerFlags { get {
            var result = Subexpression0.TriggerFlags;
            foreach (var subexpr in Subexpressions)
                result |= subexpr.TriggerFlags;
            
            return result;
        } }

        public TargetFlagSet TargetFlags { get {
            var result = Subexpression0.TargetFlags;
            foreach (var subexpr in Subexpressions)
                result |= subexpr.TargetFlags;
            
            return result;
        } }

        /// <summary>
        /// Unlike the typed reduce base, this accepts a null list and treats it as empty.
        /// </summary>
        public EvalReduceBase(IEval subexpression0, IEnumerable<IEval> subexpressions)
        {
            Subexpression0 = subexpression0;
            Subexpressions = (subexpressions != null) ? subexpressions.ToArray() : new IEval[] {};
        }

        protected abstract object Aggregate(object b, object param);

        public object EvaluateUntyped(ref SActivationContext context)
        {
            // Values pass through as object, so Aggregate receives boxed values and has to cast
            // them itself.
            var result = Subexpression0.EvaluateUntyped(ref context);
            
            foreach (var subexpr in Subexpressions)
                result = Aggregate(result, subexpr.EvaluateUntyped(ref context));

            return result;
        }
    }

    /// <summary>
    /// Minimum of the first value and all the following ones. Example: Min(5, [3, 8]) folds 5 to 3,
    /// then keeps 3.
    /// </summary>
    [Preserve]
    internal class EvalMin : EvalReduceBase<long, long>
    {
        private EvalMin() : this(null, null) { }

        public EvalMin(IEval<long> subexpression0, IEnumerable<IEval<long>> subexpressions) : base(subexpression0, subexpressions) { }

        protected override long Aggregate(long b, long param)
        {
            return Math.Min(b, param);
        }
    }

    /// <summary>
    /// Maximum of the first value and all the following ones. Example: Max(5, [3, 8]) folds 5 to 5,
    /// then to 8.
    /// </summary>
    [Preserve]
    internal class EvalMax : EvalReduceBase<long, long>
    {
        private EvalMax() : this(null, null) { }

        public EvalMax(IEval<long> subexpression0, IEnumerable<IEval<long>> subexpressions) : base(subexpression0, subexpressions) { }

        protected override long Aggregate(long b, long param)
        {
            return Math.Max(b, param);
        }
    }

    /// <summary>
    /// Leaf that returns the context's current target. It reports a PropertyChanged trigger and any
    /// target, and every parent passes these flags upward through its union.
    /// </summary>
    [Preserve]
    internal class EvalTarget : EvalBase<ISEntity>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.Any; } }

        public override ISEntity Evaluate(ref SActivationContext context)
        {
            return context.STarget;
        }
    }

    [Preserve]
    internal class EvalOriginalTarget : EvalBase<ISEntity>
    {
        public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.Any; } }

        public override ISEntity Evaluate(ref SActivationContext context)
        {
            // Reads the target from the context's original targets rather than from the current
            // one.
            return context.originalTargets.Target;
        }
    }

    [Preserve]
    internal class EvalOriginalSourceLane : EvalBase<long>
    {
        /// <summary>
        /// Reports no triggers and no targets, the same as the EvalBase defaults.
        /// </summary>
        public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
        public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

        public override long Evaluate(ref SActivationContext context)
        {
            return context.originalSrcLane;
        }
    }
}
