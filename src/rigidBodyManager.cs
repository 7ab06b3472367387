/*
 * Holds a rigidbody in front of a player and launches it, acting only on an active server.
 * grabbing places the object along the view direction and records where it was before; the first
 * Throw uses that last move as the launch velocity, so it depends on grabbing having run.
 */
using UnityEngine;
using Mirror;

public class rigidBodyManager : MonoBehaviour {
	private Vector3 prevPosition;

	[ServerCallback]
	public void grabbing (Vector3 camForward, Vector3 playerPosition, float distance) {
			if (!NetworkServer.active) {
				return;
			}

		    // Saved before moving, so position minus prevPosition is the latest move.
		    prevPosition = transform.position;

		    // Pitch in radians from the view direction; Asin yields NaN if camForward is not unit
		    // length, which the IsNaN check below rejects.
		    float upAngle = Mathf.Asin (-camForward.y);
		    float sideAngle = Mathf.Atan2 (camForward.x, camForward.z);

		    // Limits pitch to between straight up and 40 degrees down: camForward.y of -0.9 gives
		    // about 64 degrees, clamped to 40.
		    upAngle = Mathf.Clamp (upAngle, -Mathf.PI / 2f, 40f * Mathf.Deg2Rad);

		    if (float.IsNaN (upAngle)) {
		        return;
		    }

		    camForward = Quaternion.Euler (Mathf.Rad2Deg * upAngle, Mathf.Rad2Deg * sideAngle, 0) * Vector3.forward;

		    transform.position = playerPosition + camForward * distance;
		    // Adding PI to the yaw turns the object to face back toward the player.
		    transform.rotation = Quaternion.Euler (Mathf.Rad2Deg * upAngle, Mathf.Rad2Deg * (sideAngle + Mathf.PI), transform.rotation.eulerAngles.z);
	}

	[ServerCallback]
  public void Throw(float throwableForce, float timeCut){
  	 if (!NetworkServer.active) {
  					return;
  	 }

  	 Vector3 throwableforceVector = transform.position - prevPosition;
  	 // Example: a 0.1 unit move, force 5, timeCut 0.05 gives 0.1 * 5 / 0.5 = 1 unit of velocity
  	 // change.
  	 throwableforceVector *= throwableForce / (timeCut * 10f);
  	 GetComponent<Rigidbody>().AddForce(throwableforceVector, ForceMode.VelocityChange);
    }

  	 [ServerCallback]
    public void Throw(float throwableForce, Vector3 direction){
    	 if (!NetworkServer.active) {
    					return;
    	 }

    	 // direction is not normalised, so its length also scales the velocity change.
    	 GetComponent<Rigidbody>().AddForce(direction * throwableForce, ForceMode.VelocityChange);
      }
}
