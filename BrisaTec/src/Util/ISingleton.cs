/*
 * Singleton contract whose Init method returns an ISingleton instance for chaining or lookup.
 */
namespace BrisaTec.Util {
public interface ISingleton {
	ISingleton Init();
}
}
