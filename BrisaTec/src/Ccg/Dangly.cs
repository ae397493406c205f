/*
 * Simulates a weight hanging from an anchor transform and turns the anchor to point at it. Init
 * places it the configured length below the anchor along GravityNormal. Each Update applies a
 * nonlinear spring toward that length plus gravity, keeps the weight at least twice that length
 * below the anchor along its up axis, clamps the distance between the minimum and maximum lengths,
 * damps the velocity, then rotates the anchor. Tuning values come from the game database's UI
 * data, and the lengths are scaled by lengthScaler.
 */
using UnityEngine;
using System;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class Dangly : MonoBehaviour {

		public Transform Anchor;
		public Vector3 GravityNormal;

		private Vector3 velocity;
		private float lengthScaler;

		// up is up
		public void Init(Transform anchor, float lenscaler = 1f)
		{
			Init(anchor, lenscaler, transform.up);
		}

		// up is defined by gravityNormal
		public void Init(Transform anchor, float lenscaler, Vector3 gravityNormal)
		{
			gameObject.name = string.Format("Dangly ({0})", anchor.gameObject.name);

			Anchor = anchor;
			GravityNormal = gravityNormal;
			lengthScaler = lenscaler;

			velocity = Vector3.zero;

			float danglyLength =  GlobalSingleton<GameDatabase>.Instance.uiData.DanglyLength * lengthScaler;
			transform.position = anchor.transform.position + GravityNormal * -danglyLength;
		}

		private void Update()
		{
			// The dangly removes itself once its anchor is gone or no longer in a scene.
			if (Anchor == null || !Anchor.gameObject.ExistsInScene())
			{
				Destroy(gameObject);
				return;
			}

			// No integration happens on a frame where no time passed.
			if (Mathf.Approximately(Time.deltaTime, 0.0f))
			{
				return;
			}

			float timeScale = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyScale;
			float danglyMinLength = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyMinLength * lengthScaler;
			float danglyLength =  GlobalSingleton<GameDatabase>.Instance.uiData.DanglyLength * lengthScaler;
			float danglyMaxLength = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyMaxLength * lengthScaler;
			float danglyStiffness = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyStiffness;
			float danglyTension = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyTension;
			float danglyGravity = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyGravity;
			float danglyMass = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyMass;
			float danglyDampening = 1f - XMath.Clamp(GlobalSingleton<GameDatabase>.Instance.uiData.DanglyDampening, 0f, 1f);

			Vector3 F = Anchor.transform.position - transform.position;
			float x = F.magnitude;
			float springK;
			// F points from the dangly to the anchor. Stretched past the rest length, springK = (x
			// - L)² × tension pulls the dangly in: L 1, x 1.5 and tension 2 give 0.5. When
			// compressed, the negative squared stiffness term pushes it out.
			if (x >= danglyLength)
			{
				springK = x - danglyLength;
				springK = springK * springK * danglyTension;
			}
			else
			{
				springK = danglyLength - x;
				springK = -(springK * springK) * danglyStiffness;
			}

			velocity += (F * springK + GravityNormal * danglyGravity) * timeScale * Time.deltaTime;
			transform.position += velocity;

			// constrain minimum distance from attach point
			Vector3 up = transform.rotation * Vector3.up;
			float danglyXY = Vector3.Dot(transform.position, up);
			float danglyATXY = Vector3.Dot(Anchor.position, up);
			// Compares heights along the dangly's up axis; if the dangly is less than two lengths
			// below the anchor, it is pushed straight down to exactly that height.
			if (danglyXY > danglyATXY - danglyLength * 2f)
			{
				transform.position -= up * (danglyXY - (danglyATXY - danglyLength * 2f));
			}

			// clamp min/max length of dangly to point...
			F = transform.position - Anchor.transform.position;
			if (F.sqrMagnitude < danglyMinLength * danglyMinLength)
			{
				transform.position = Anchor.transform.position + F.normalized * danglyMinLength;
			}
			else if (F.sqrMagnitude > danglyMaxLength * danglyMaxLength)
			{
				transform.position = Anchor.transform.position + F.normalized * danglyMaxLength;
			}

			// dampening...
			float M = danglyMass * timeScale * Time.deltaTime;
			// M is the fraction of velocity removed. Above 1, the excess is scaled by 1 minus the
			// clamped dampening, so M 3 with dampening 0.5 becomes 2, which reverses the velocity.
			if (M > 1)
			{
				// friction
				M = 1f + (M - 1f) * danglyDampening;
			}

			velocity += velocity * -1f * M;

			// we'd rather point the attach bone at the dangly transform than
			// to the attach transform, so that if the attach has more than
			// one dangly, we can "mix" their rotations by translating around
			// the attach transform position:
			Vector3 rot = transform.position - Anchor.transform.position;
			// Turns the anchor only when the dangly is more than about 0.32 away and its direction
			// differs enough from the dangly's own forward.
			if (rot.sqrMagnitude > 0.1f)
			{
				rot.Normalize();

				if ((rot - transform.rotation * Vector3.forward).sqrMagnitude > 0.5f)
				{
					Vector3 up_up = transform.rotation * Vector3.forward;

					Anchor.transform.rotation = Quaternion.LookRotation(rot, up_up);
				}
			}
		}
	}
}
