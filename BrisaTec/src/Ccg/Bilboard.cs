/*
 * Each frame turns the object's forward axis toward the main camera, using the camera's up as up,
 * and skips frames with no main camera.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
public class Bilboard : MonoBehaviour
{
	private void Update()
	{
		Camera mainCamera = Camera.main;
		if (mainCamera != null)
		{
			Vector3 directionTowardCamera = mainCamera.transform.position - transform.position;
			transform.rotation = Quaternion.LookRotation(directionTowardCamera, mainCamera.transform.up);
		}
	}
}
}
