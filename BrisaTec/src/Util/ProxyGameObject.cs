/*
 * Proxy whose prefab is a plain GameObject. It exposes the created instance and needs no further
 * setup after instantiation.
 */
namespace BrisaTec.Util
{
	using UnityEngine;

	public class ProxyGameObject : ProxyPrefabBase
	{
		[SerializeField]
		public GameObject Prefab;

		public override GameObject PrefabGameObject =>
			Prefab;

		public GameObject Instance =>
			base.InstanceGameObject;

		protected override void InitializeInstance(GameObject proxyInstance) { }
	}
}
