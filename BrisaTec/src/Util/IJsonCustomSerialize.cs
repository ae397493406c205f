/*
 * Custom JSON write and parse hooks, each returning a bool and taking the Json context.
 */
namespace BrisaTec.Util {
	public interface IJsonCustomSerialize {
		bool Write(Json.WriteContext context);
		bool Parse(Json.ReadContext context);
	}
}
