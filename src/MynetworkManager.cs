/*
 * Adds the player's name tag, colour and camera, and the pause, push-to-talk and input-device
 * settings, to the network manager that other scripts find by name.
 */
using Mirror;
using UnityEngine;

public class MynetworkManager : NetworkManager
{
    [Header("Player")]
    public string nameTag = "";
    public Color playerColour = Color.clear;
    public GameObject localCam;

    [Header("Settings")]
    public bool isPaused;
    public bool pushToTalk;
    public string InputDevice;

    //leaving the game goes back to the menu
    public void offlineSceneChange()
    {
        offlineScene = "menuScene";
    }
}
