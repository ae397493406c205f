/*
 * Callbacks run before JSON serialization and after deserialization, given the Json option flags.
 */
namespace BrisaTec.Util {
	public interface IJsonSerializeReceiver {
		void OnBeforeJsonSerialize(Json.OptionFlags flags);
		void OnAfterJsonDeserialize(Json.OptionFlags flags);
	}
}
