/*
 * Keeps zero, one or many ISEntity targets in one untyped field, read through a private Type tag
 * that says what the field holds. The constructors and ReplaceTargets pick the tag from how many
 * entities they get, and Target, GetTargets and Count switch on that tag to read the field back.
 * CopyFromUsingSGame rebuilds the targets against another SGame by looking each entity up by Iid,
 * and puts NullSEntity.Instance where a lookup fails. The Tree tag is declared, but every place
 * that meets it only logs an error.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

    public struct ACTargets
    {
        /// <summary>
        /// A List source gets a new list, so later changes to one copy's list do not show in the
        /// other. Single and None copy the reference as it is.
        /// </summary>
        public ACTargets(ACTargets other)
        {
            type = other.type;
            switch (type)
            {
                case Type.List:
                    obj = new List<ISEntity>(other.obj as List<ISEntity>);
                    break;

                case Type.Tree:
                    XDebug.LogError("NYI");
                    obj = other.obj;
                    break;

                default:
                    obj = other.obj;
                    break;
            }
        }
        public ACTargets(ISEntity target)
        {
            type = Type.Single;
            obj = target;
        }
        /// <summary>
        /// Picks the tag from the count: two or more entities give List with a copied list, one
        /// gives Single, and none gives None with a null field. The sequence may be enumerated more
        /// than once.
        /// </summary>
        public ACTargets(IEnumerable<ISEntity> targets)
        {
            int count = targets.Count();
            if (count > 1)
            {
                type = Type.List;
                obj = new List<ISEntity>(targets);
            }
            else if (count == 1)
            {
                type = Type.Single;
                obj = count == 1 ? targets.First() : NullSEntity.Instance;
            }
            else
            {
                type = Type.None;
                obj = null;
            }
        }
        /// <summary>
        /// The type is copied before the switch. For Tree this means the type becomes Tree while
        /// the field keeps its old value, because the default case only logs.
        /// </summary>
        public void CopyFromUsingSGame(SGame sgame, ACTargets copySource)
        {
            type = copySource.type;
            switch(type)
            {
                case Type.None:
                    obj = copySource.obj;
                    break;

                // If the source holds no entity or already holds NullSEntity.Instance, the result
                // is NullSEntity.Instance rather than null.
                case Type.Single:
                    if (XDebug.Verify(copySource.obj is ISEntity) && copySource.obj != NullSEntity.Instance)
                    {
                        ISEntity entity = sgame.GetEntity((copySource.obj as ISEntity).Iid);
                        if (XDebug.Verify(entity != null))
                        {
                            obj = entity;
                        }
                        else
                        {
                            obj = NullSEntity.Instance;
                        }
                    }
                    else
                    {
                        obj = NullSEntity.Instance;
                    }
                    break;

                // The new list keeps one slot per source item, in the same order. A failed lookup
                // fills its slot with NullSEntity.Instance, so positions still line up with the
                // source.
                case Type.List:
                    {
                        var l = new List<ISEntity>();
                        obj = l;
                        var srcList = copySource.obj as List<ISEntity>;
                        if(XDebug.Verify(srcList != null))
                        {
                            foreach(var item in srcList)
                            {
                                ISEntity entity = sgame.GetEntity(item.Iid);
                                if(XDebug.Verify(entity != null))
                                {
                                    l.Add(entity);
                                }
                                else
                                {
                                    l.Add(NullSEntity.Instance);
                                }
                            }
                        }
                    }
                    break;

                default: XDebug.LogError($"Not implemented: {type}"); break;
            }
        }

        // Convenience for the case in which we know this to be single target AC
        public ISEntity Target
        {
            get
            {
                switch(type)
                {
                    case Type.None: return null;
                    case Type.Single: return obj as ISEntity;
                    // For a List this returns the first entity, or null when the list is empty.
                    case Type.List:
                        {
                            var l = obj as List<ISEntity>;
                            if(!XDebug.Verify(l != null))
                            {
                                return null;
                            }
                            return l.Count > 0 ? l[0] : null;
                        }
                }
                XDebug.LogError("NYI");
                return null;
            }
        }
        /// <summary>
        /// None also counts as singular, so this is true when there are no targets at all.
        /// </summary>
        public bool IsSingularTarget { get { return type == Type.None || type == Type.Single; } }

        /// <summary>
        /// This is an iterator, so the switch runs only when the result is enumerated. Because this
        /// is a struct, it works on a copy of the value taken at the call.
        /// </summary>
        public IEnumerable<ISEntity> GetTargets()
        {
            switch(type)
            {
                case Type.None:
                    break;

                case Type.Single:
                    yield return obj as ISEntity;
                    break;

                case Type.List:
                    {
                        var l = obj as List<ISEntity>;
                        if(XDebug.Verify(l != null))
                        {
                            foreach(var entity in l)
                            {
                                yield return entity;
                            }
                            yield break;
                        }
                    }
                    break;

                case Type.Tree:
                    XDebug.LogError("NYI");
                    break;
            }

            yield break;
        }

        public int Count
        {
            get
            {
                switch(type)
                {
                    case Type.None: return 0;
                    case Type.Single: return 1;
                    // Returns 0 if the field does not hold a list.
                    case Type.List:
                        {
                            var l = obj as List<ISEntity>;
                            if(XDebug.Verify(l != null))
                            {
                                return l.Count;
                            }
                        }
                        return 0;

                    case Type.Tree:
                        XDebug.LogError("NYI");
                        return 0;
                }
                XDebug.LogError("Unhandled actarget type");
                return 0;
            }
        }

        /// <summary>
        /// Only Single can be replaced. Passing null switches to None, so Target then returns null
        /// and Count returns 0.
        /// </summary>
        public void ReplaceTarget(ISEntity value)
        {
            if(!XDebug.Verify(type == Type.Single))
            {
                return;
            }
            if(value == null)
            {
                type = Type.None;
            }
            obj = value;
        }

        /// <summary>
        /// Returns up to count entities from the front of the list. For example, count 2 on a
        /// five-entity list gives the first two, and a zero or negative count gives an empty list.
        /// Any type other than List gives null.
        /// </summary>
        public List<ISEntity> CopyTargets(int count)
        {
            if(!XDebug.Verify(type == Type.List))
            {
                return null;
            }
            var l = obj as List<ISEntity>;
            if(!XDebug.Verify(l != null))
            {
                return null;
            }
            var result = new List<ISEntity>();
            for(int i=0; i<XMath.Min(count, l.Count); i++)
            {
                result.Add(l[i]);
            }
            return result;
        }

        /// <summary>
        /// A list of two or more entities is stored as it is, not copied, so later changes the
        /// caller makes to it change these targets too. A one-entity list keeps only that entity,
        /// as Single.
        /// </summary>
        public void ReplaceTargets(List<ISEntity> replacementTargets)
        {
            if(replacementTargets == null || replacementTargets.Count == 0)
            {
                type = Type.None;
                obj = null;
            }
            else if(replacementTargets.Count == 1)
            {
                type = Type.Single;
                obj = replacementTargets[0];
            }
            else
            {
                type = Type.List;
                obj = replacementTargets;
            }
        }

        /// <summary>
        /// None is enum value 0, so default(ACTargets) also reads as having no targets. This is a
        /// mutable static field, not readonly.
        /// </summary>
        public static ACTargets None = new ACTargets() { type = Type.None };

        enum Type
        {
            None
            , Single
            , List
            , Tree
        }
        /// <summary>
        /// Rules between the two fields: None goes with a null field, Single with an ISEntity, and
        /// List with a List&lt;ISEntity&gt;.
        /// </summary>
        Type type;
        object obj;
    }
}
