/*
 * Mutable value-type pairs and triples with public fields; the static Create overloads infer the
 * type arguments from their arguments.
 */
namespace BrisaTec.Util
{
   public static class STuple {
	  public static STuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2) {
		 return new STuple<T1, T2>{ Item1 = item1, Item2 = item2 };
	  }

	  public static STuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3) {
		 return new STuple<T1, T2, T3>{ Item1 = item1, Item2 = item2, Item3 = item3 };
	  }
   }

	/// <summary>
	/// Because it is a struct, assigning or passing one copies both items.
	/// </summary>
	public struct STuple<T1, T2> {
	  public T1 Item1;
	  public T2 Item2;
	  public STuple(T1 i1, T2 i2) {
		 Item1 = i1;
		 Item2 = i2;
	  }
   }

	public struct STuple<T1,T2,T3> {
	  public T1 Item1;
	  public T2 Item2;
	  public T3 Item3;
	  public STuple(T1 i1, T2 i2, T3 i3) {
		 Item1 = i1;
		 Item2 = i2;
		 Item3 = i3;
	  }
   }
}
