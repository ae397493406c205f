/*
 * Extension helpers that turn sequences of entities into comma-joined log strings, into
 * ActionTarget arrays, or into ISEntity arrays resolved against the game controller's current
 * SGame. A null sequence gives "(none)" for the string helpers and null for the array helpers.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Ccg
{
    static class EntityExtensions
    {
        public static string FormatEntitiesIids(this IEnumerable<IEntity> entities)
        {
            if (entities == null)
                return "(none)";

            var iidStrings = new List<string>();
            foreach (var e in entities)
            {
                iidStrings.Add(e.Iid.ToString());
            }

            return string.Join(", ", iidStrings.ToArray());
        }

        public static string FormatEntitiesName(this IEnumerable<IEntity> entities)
        {
            if (entities == null)
                return "(none)";

            var iidStrings = new List<string>();
            foreach (var e in entities)
            {
                iidStrings.Add(e.Card.Name);
            }

            return string.Join(", ", iidStrings.ToArray());
        }

        public static ActionTarget[] ToActionTargetArray(this IEnumerable<IEntity> entities)
        {
            if (entities == null)
                return null;

            // get count
            int count = entities.Count();
            // An empty sequence gives a one-element array holding ActionTarget.None, not an empty
            // array.
            if (count == 0)
                return new[] { ActionTarget.None };

            // Count() enumerates the sequence once and the fill loop enumerates it again.
            ActionTarget[] targets = new ActionTarget[count];
            int idx = 0;
            foreach (var entity in entities)
                targets[idx++] = entity.BuildActionTarget();
            return targets;
        }

        public static ISEntity[] ToISEntityArray(this IEnumerable<ISEntity> entities)
        {
            if (entities == null)
                return null;

            var targets = new List<ISEntity>();
            var sgame = GameController.Instance.SGame;
            foreach (var entity in entities)
            {
                var target = sgame.GetEntity<SEntity>(entity.Iid);
                // Entities whose Iid is not found in the SGame are dropped, so the result can be
                // shorter than the input.
                if (target != null)
                    targets.Add(target.ISEntity);
            }

            return targets.ToArray();
        }
    }
}
