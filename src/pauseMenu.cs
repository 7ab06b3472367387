/*
 * Escape flips the pause flag shared on the network manager, which Start finds by name. While
 * paused with a local camera set, every frame writes the two sliders into that camera's mouseLook
 * sensitivity and Camera field of view.
 */
using UnityEngine;
using UnityEngine.UI;

public class pauseMenu : MonoBehaviour
{
    [Header("Sliders")]
    public Slider sensitivity;
    public Slider fov;

    private MynetworkManager netManager;

    void Start()
    {
        netManager = GameObject.Find("NetworkManager").GetComponent<MynetworkManager>();
    }

    void Update()
    {
        if (Input.GetKeyDown("escape"))
        {
            netManager.isPaused = !netManager.isPaused;
        }

        //the sliders set the local camera while paused
        if (netManager.isPaused && netManager.localCam)
        {
            // A slider value of 0 gives 10, 0.5 gives 72.5 and 1 gives 1010; the field of view
            // below runs from 30 at 0 to 90 at 1.
            netManager.localCam.GetComponent<mouseLook>().mouseSensitivity = Mathf.Pow(sensitivity.value, 4) * 1000 + 10;
            netManager.localCam.GetComponent<Camera>().fieldOfView = fov.value * 60 + 30;
        }
    }
}
