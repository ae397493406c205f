
/*
 * Message reporting a changed Property under EMessage.PropertyChange. The base constructors are
 * protected, so instances come from the generic subclass, which adds a Value of type T.
 */
namespace BrisaTec.Ccg
{
	public class PropertyChange_FeCl : NetMessage
	{
		public Property Property;

		protected PropertyChange_FeCl() : base(EMessage.PropertyChange) { }
		protected PropertyChange_FeCl(Property property) : this()
		{
			Property = property;
		}
	}

	public class PropertyChange_FeCl<T> : PropertyChange_FeCl
	{
		public T Value;

		private PropertyChange_FeCl() { }
		public PropertyChange_FeCl(Property property, T value) : base (property)
		{
			Value = value;
		}
	}
}
