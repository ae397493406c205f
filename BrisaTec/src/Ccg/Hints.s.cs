/*
 * Keeps a JSON-serialized count for each Hint. Get returns 0 for a hint never added. Add starts a
 * missing hint at 0, increments it and returns the new count, so the first call yields 1. Merge
 * overwrites local counts with incoming ones and reports what changed.
 */
using System.Text;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class SHints
{
	[SerializeToJson]
	Dictionary <Hint, int> hints = new Dictionary<Hint, int>();

	public SHints()
	{
		hints = new Dictionary <Hint, int>();
	}

	public SHints(SHints other)
	{
		hints = other.hints;
	}

	public int Get(Hint hint)
	{
		int value = 0;
		hints.TryGetValue(hint, out value);
		return value;
	}

	/// <summary>
	/// Always returns true; the count itself comes back through value.
	/// </summary>
	public bool Add(Hint hint, out int value)
	{
		value = 0;
		if(!hints.ContainsKey(hint))
		{
			hints[hint] = value;
		}
		hints[hint] += 1;
		value = hints[hint];
		return true;
	}

	public void Clear(Hint hint)
	{
		if(hints.ContainsKey(hint))
		{
			hints.Remove(hint);
		}
	}

	public void Clear()
	{
		hints.Clear();
	}

	/// <summary>
	/// Incoming entries that are new or differ replace local ones, and local entries absent from
	/// other are kept. For example, local {A:2} merged with {A:3, B:1} logs "[A=&gt;3][B=1]", in
	/// other's enumeration order.
	/// </summary>
	public string Merge(Dictionary<Hint, int> other)
	{
		StringBuilder strb = new StringBuilder();
		if(XDebug.Verify(hints != null))
		{
			foreach(var entry in other)
			{
				if(!hints.ContainsKey(entry.Key))
				{
					hints[entry.Key] = entry.Value;
					strb.AppendFormat("[{0}={1}]", entry.Key, entry.Value);
				}
				else if(hints[entry.Key] != entry.Value)
				{
					hints[entry.Key] = entry.Value;
					strb.AppendFormat("[{0}=>{1}]", entry.Key, entry.Value);
				}
			}
		}
		// Returns null rather than an empty string when nothing changed.
		return (strb.Length != 0) ? strb.ToString() : null;
	}

	public override string ToString()
	{
		if(hints == null)
		{
			return "null";
		}
		StringBuilder strb = new StringBuilder();
		foreach(var entry in hints)
		{
			// Separates entries with ", " after the first one, giving output such as "A:2, B:1".
			strb.AppendFormat("{0}{1}:{2}", strb.Length > 0 ? ", " : "", entry.Key, entry.Value);
		}
		return strb.ToString();
	}
}
}
