/*
 * Holds a scene name, an optional subscene and a value; IntValue returns the value if it is an
 * int, and 0 otherwise.
 */
namespace BrisaTec.Ccg
{
	public class SceneNode
	{
		public string Scene;
		public string SubScene;

		public object Value;

		public int IntValue
		{
			get { return (Value != null && Value is int) ? (int)Value : 0; }
		}

		public SceneNode(string scene, string subscene = null, object value = null)
		{
			Scene = scene;
			SubScene = subscene;
			Value = value;
		}
	}
}
