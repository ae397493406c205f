/*
 * Base for every network message: each subclass fixes its EMessage kind through the constructor,
 * and Token is a public ulong that either constructor can set. ToString writes the whole object as
 * JSON with enum names instead of numbers, and Cost is 0 unless overridden.
 */
using BrisaTec;
using BrisaTec.Ccg;
using System.Collections.Concurrent;
using BrisaTec.Util;


namespace BrisaTec
{
    public abstract class NetMessage
    {
        EMessage emsg;
        public ulong Token;

        public NetMessage(EMessage emsg)
        {
            this.emsg = emsg;
        }

        public NetMessage(EMessage emsg, ulong token)
        {
            this.emsg = emsg;
            Token = token;
        }

        public EMessage EMessage => emsg;

        public override string ToString()
        {
            return Json.Write(this, Json.OptionFlags.WriteEnumsAsStrings);
        }

        public virtual int Cost => 0;
    }
}
