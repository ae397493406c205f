/*
 * Defines the base for crucible event handlers. Each handler carries a GUID and a name, a one-time
 * post-process step for resolving references, an optional hook that writes node state, and an
 * abstract Evaluate that applies the event to a context. CrucibleEventTableHandlerBaseArguments
 * carries the GUID and name into constructors.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public abstract class CrucibleEventTableHandler
    {
        public GUID Guid;
        public string Name;
        
        [NonSerialized]
        private bool isPostProcessed;

        public abstract void Evaluate(SCrucibleEventContext context);

        protected CrucibleEventTableHandler(CrucibleEventTableHandlerBaseArguments baseArguments)
        {
            // Subclasses' parameterless constructors pass null, leaving Guid and Name at their
            // defaults.
            if (baseArguments != null)
            {
                Guid = baseArguments.Guid;
                Name = baseArguments.Name;
            }
        }

        public bool IsPostProcessed { get { return isPostProcessed; } }

        public virtual void InitializeNodeState(CrucibleNodeState nodeState)
        {
        }

        public void PostProcess()
        {
            // A second call fails the Verify and is ignored. The flag is set only after
            // InternalPostProcess returns, so an exception leaves the handler unmarked.
            if (XDebug.Verify(!isPostProcessed))
            {
                InternalPostProcess();
                isPostProcessed = true;
            }
        }
        protected virtual void InternalPostProcess()
        {
        }

        public virtual bool Validate()
        {
            bool result = true;
            result &= XDebug.Verify(Guid.IsValid);
            // Name is checked only when the GUID is valid, so an invalid GUID produces a single
            // failure.
            if (result)
            {
                result &= XDebug.Verify( ! string.IsNullOrEmpty(Name));
            }
            return result;
        }
    }

    public class CrucibleEventTableHandlerBaseArguments
    {
        public readonly GUID Guid;
        public readonly string Name;

        public CrucibleEventTableHandlerBaseArguments(GUID guid, string name)
        {
            Guid = guid;
            Name = name;
        }
    }
}
