/*
 * Turns the mouse axes into looking. Each frame the vertical axis pitches this object about its
 * local x axis, keeping the running angle between -90 and 90, and the horizontal axis turns
 * playerBody about the up axis.
 */
using UnityEngine;

public class mouseLook : MonoBehaviour
{
    [Header("Look")]
    public float mouseSensitivity = 100f;
    public Transform playerBody;

    private float xRotation = 0f;

    void Update()
    {
        // Scaling by frame time means that at sensitivity 100 and 0.02 s a frame, an axis value of
        // 1 gives 2 degrees.
        float mouseX = Input.GetAxis("Mouse X") * mouseSensitivity * Time.deltaTime;
        float mouseY = Input.GetAxis("Mouse Y") * mouseSensitivity * Time.deltaTime;

        //tilt the camera, never past straight up or down
        xRotation -= mouseY;
        xRotation = Mathf.Clamp(xRotation, -90f, 90f);
        transform.localRotation = Quaternion.Euler(xRotation, 0f, 0f);

        playerBody.Rotate(Vector3.up * mouseX);
    }
}
