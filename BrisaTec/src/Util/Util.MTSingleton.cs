namespace BrisaTec.Util
{
	/// <summary>
	/// <para>
	/// Instead of implementing the singleton pattern yourself,
	/// inherit this class where the type parameter is the inheritor
	/// This class is an implementation of the
	/// 'instance singleton' with thread-safe lasy initialization.
	/// It is not a Unity singleton.
	/// </para>
	/// <para>
	///  Derived classes must 
	///  1. implement an empty parameter public constructor
	///  2. must not call the base class constructor
	/// </para>
	/// </summary>
	/// <example>
	/// Usage example:
	/// <code>
	/// public class Foo : MTSingleton<Foo>
	/// {
	/// 	Foo()
	/// 	{
	/// 		// constructor
	/// 	}
	/// }
	/// 
	/// class Program
	/// {
	/// 	public static void Main(string[] args)
	/// 	{
	/// 		Foo f = Foo.Instance; // get singleton instance
	/// 	}
	/// }
	/// </code>
	/// </example>
	/// <typeparam name="T"></typeparam>
	public class MTSingleton<T> where T : class, ISingleton, new()
	{
		/// <summary>
		/// instance is volatile, so the unlocked null check in Instance sees writes made under the
		/// lock.
		/// </summary>
		static volatile T instance = null;
		static volatile T pendingInstance = null;
		static object cs_instance = new object();

		/// <summary>
		/// To get singleton instance, self-initialize if necessary.
		/// </summary>
		public static T Instance
		{
			get
			{
				if (instance == null)
				{
					lock (cs_instance)
					{
						if (pendingInstance != null)
						{
							// Other threads get the pending object, which was set by a derived
							// class, instead of constructing a second instance while it is still
							// being set up.
							return pendingInstance;
						}

						if (instance == null)
						{
							// Init's return value is what gets stored. If Init returns something
							// that is not a T, instance stays null and later accesses construct
							// again.
							instance = new T().Init() as T;
							pendingInstance = null;
						}
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// Pre-instantiate the singleton when the caller is sure
		/// the c'tor doesn't cause problems.
		/// </summary>
		public static void Instantiate()
		{
			lock (cs_instance)
			{
				if (instance == null)
				{
					instance = new T().Init() as T;
				}
			}
		}

		/// <summary>
		/// Can query if it is initialized 
		/// </summary>
		public static bool IsInstantiated
		{
			get { return instance != null; }
		}

		/// <summary>
		/// use case for the SetInstance(T) and SetPendingInstance(T) functions is when T = A.
		/// For example to support an "off-line execution" variation of a class (usually to optimize asset loading or simulate production).
		/// In those instances, 
		/// 1. you might want to explicitly call the A constructor rather than MTSingleton<T>.Instance, which will merely assign an A subclass.
		/// 
		/// 2. even if the constructors are parameterless, A might not be thread safe. 
		/// In this case you don't want a pending access on another thread accessing it until it's ready to use.
		/// 
		/// For either of these reasons, you might want to assign your a instance explicitly and bypass this instantiation pipeline.
		/// </summary>
		/// <param name="obj"></param>
		protected static void setPendingInstance(T obj)
		{
			pendingInstance = obj;
		}

		public static void SetInstance(T obj)
		{
			// Replaces the instance without taking the lock, so it can race with lazy creation on
			// another thread.
			instance = obj;
		}
	}
}
