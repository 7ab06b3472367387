/*
 * Shows at most one interaction prompt, chosen each physics step from what a ray along a camera's
 * view hits. Start caches the first five children of the container by index. setCam supplies the
 * camera and ray length; until it is called, FixedUpdate does nothing. Each step hides every
 * prompt, then turns one back on according to the hit object's tag.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

public class UIManager : MonoBehaviour
{
    //ray cast
    private float range;
    private Camera cam;

    public GameObject container;
    public GameObject playerColourPanel;

    [Header("buttons")]

    //buttons
    private GameObject colourChangego;
    private GameObject startMatchgo;
    private GameObject killgo;
    private GameObject emergencygo;
    private GameObject reportgo;

    private void Start() {
        // Child order in the container fixes which prompt is which: 0 colour change, 1 start
        // match, 2 kill, 3 emergency, 4 report; reordering them in the scene swaps the prompts.
        colourChangego = container.transform.GetChild(0).gameObject;
        startMatchgo = container.transform.GetChild(1).gameObject;
        killgo = container.transform.GetChild(2).gameObject;
        emergencygo = container.transform.GetChild(3).gameObject;
        reportgo = container.transform.GetChild(4).gameObject;
    }

    /// <summary>
    /// Until this runs, cam is null and no prompt is ever shown; range caps how far the ray
    /// reaches.
    /// </summary>
    public void setCam(Camera cam, float range) {
        this.cam = cam;
        this.range = range;
    }

    /// <summary>
    /// Shows only the prompt of what the camera looks at: all are hidden before one is shown.
    /// </summary>
    private void FixedUpdate() {

        if (cam != null) {
            RaycastHit hit;
            unActivateAll();

            // The ray starts at the camera and follows its forward axis, so only the object
            // centred in view counts.
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, range)) {
                if (hit.transform.tag == "colourChange") {
                    colourChangego.SetActive(true);
                } else if (hit.transform.tag == "startMatch") {
                    startMatchgo.SetActive(true);
                } else if (hit.transform.tag == "Player" && Mirror.NetworkClient.connection.imposter) {
                    if (SceneManager.GetActiveScene().name == "mainScene") {
                        killgo.SetActive(true);
                        killgo.transform.GetChild(0).GetComponent<TMP_Text>().text = "Kill: " + hit.transform.GetComponent<playerManager>().getTag();
                    } else {
                        unActivateAll();
                    }
                } else if (hit.transform.tag == "emergency") {
                    emergencygo.SetActive(true);
                } else if (hit.transform.tag == "deadPlayer") {
                    reportgo.SetActive(true);
                    // The label takes the text of the first TMP_Text found on the dead player or
                    // its children.
                    reportgo.transform.GetChild(0).GetComponent<TMP_Text>().text = "report: " + hit.transform.GetComponentInChildren<TMP_Text>().text;
                } else {
                    unActivateAll();
                }
            } else {
                unActivateAll();
            }

        }

    }

    /// <summary>
    /// Run at the start of every step with a camera, so a prompt from the previous step never
    /// lingers.
    /// </summary>
    private void unActivateAll() {
        colourChangego.SetActive(false);
        startMatchgo.SetActive(false);
        killgo.SetActive(false);
        emergencygo.SetActive(false);
        reportgo.SetActive(false);
    }
}
