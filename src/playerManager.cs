/*
 * Drives one networked player in a lobby-and-match social deduction game built on Mirror. The
 * local client's Update reads input for walking or ghost flight, emotes, raycast interactions and
 * voice capture, and sends the results to the server as Commands. The server checks match rules
 * such as who is the imposter, how many players are left and which scene is active. It then
 * broadcasts outcomes back through ClientRpc and TargetRpc calls. Per-connection flags (dead,
 * imposter, matchStarted) are kept on both the server connections and the local client connection,
 * and the two copies are updated by paired Command/RPC calls rather than synchronized
 * automatically.
 */
using Mirror;
using System;
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using EventSystem = UnityEngine.EventSystems.EventSystem;

public class playerManager : NetworkBehaviour
{
    [Header("Components")]
    public Transform groundCheck;
    public LayerMask groundMask;
    public GameObject body;
    public CharacterController controller;
    public Animator animator;
    public GameObject camera;
    public TMP_Text nameTag_go;
    public string nameTagField;
    public GameObject deadPlayer;
    public MynetworkManager netManager;

    [Header("movement")]
    public float speed = 12f;
    public float gravity = -9.81f;
    public float jumpheight = 3f;

    [Header("touch")]
    public float range = 10f;
    public float grabDistance = 1f;
    private Vector3 velocity;
    private bool isGrounded;
    public GameObject grabbableObject;
    public float throwableForce = 10f;
    public float timeCut = 0.05f;
    /// <summary>
    /// Next time, in Time.time seconds, that the held object's position is sent to the server; it
    /// advances by timeCut after each send.
    /// </summary>
    private float nextActionTime;
    private EventSystem eventSys;

    [Header("Voice")]
    public int sampleRate = 4000;
    public int micSensitivity = 10;
    private AudioClip recordedClip;
    private bool lastrecordingSent = true;
    private int offSetSamples;
    /// <summary>
    /// Receive buffer for a remote player's voice, one second long at sampleRate; chunks of 4000
    /// samples are appended and the clip plays once it is full.
    /// </summary>
    private float[] inBoundAudioBuffer;
    private int inBoundAudioBufferIndex;

    [Header("Colour")]
    public Color[] colorSet = new Color[8] { Color.blue, Color.red, Color.yellow, Color.green, Color.magenta, Color.black, Color.gray, Color.cyan };
    public float groundDistance = 0.4f;

    private GameObject playerColourPanel;

    [Header("Sync Vars")]
    [SyncVar(hook = nameof(nameTagChanged))] private string nametag = "";
    [SyncVar(hook = nameof(changeColour))] private Color playerColor;

    private Camera cam;
    private Scene scene;
    void Awake()
    {
        cam = camera.GetComponent<Camera>();
        eventSys = GameObject.Find("EventSystem").GetComponent<EventSystem>();
        netManager = GameObject.Find("NetworkManager").GetComponent<MynetworkManager>();
        inBoundAudioBuffer = new float[sampleRate];

        // A non-zero remainder means sampleRate is not a whole multiple of the 4000-sample chunk
        // size used by the voice code.
        if (sampleRate / 4000f % 1f != 0)
        {
            Debug.LogError("Audio sample rate is divisible by 4000");
        }
    }

    private void OnDestroy()
    {
        if (isLocalPlayer)
        {
            stopRecording();
        }
    }

    public string getTag()
    {
        return nametag;
    }

    void groundMovement()
    {
        if (isLocalPlayer)
        {
            // A sphere of radius groundDistance at the feet overlapping any groundMask collider
            // counts as standing on the ground.
            isGrounded = Physics.CheckSphere(groundCheck.position, groundDistance, groundMask);

            if (isGrounded && velocity.y < 0)
            {
                // Holds the player against the ground with a small downward speed instead of
                // letting gravity build up while grounded.
                velocity.y = -2f;
            }

            float x = Input.GetAxis("Horizontal");
            float z = Input.GetAxis("Vertical");
            Vector3 move = transform.right * x + transform.forward * z;

            controller.Move(move * speed * Time.deltaTime);

            if (Input.GetButtonDown("Jump") && isGrounded)
            {
                // Launch speed that peaks at jumpheight under this gravity: with 3 and -9.81 it is
                // sqrt(58.86), about 7.67 units per second.
                velocity.y = Mathf.Sqrt(jumpheight * -2f * gravity);
            }

            velocity.y += gravity * Time.deltaTime;

            // Vertical motion is applied in a second Move so it uses the accumulated velocity,
            // while horizontal motion uses speed directly.
            controller.Move(velocity * Time.deltaTime);

            if (x == 0 && z == 0)
            {
                animator.SetBool("isWalking", false);
            }
            else
            {
                animator.SetBool("isWalking", true);
            }
        }
    }

    void ghostMovement()
    {
        if (isLocalPlayer)
        {
            float x = Input.GetAxis("Horizontal");
            float z = Input.GetAxis("Vertical");
            // Ghosts fly at 4 units per second, or 8 with Sprint, and because the vector is turned
            // into camera space they also move up or down where the camera looks.
            Vector3 move = new Vector3(x * 4, 0, z * 4);
            if (Input.GetButton("Sprint"))
            {
                move *= 2;
            }
            move = camera.transform.TransformDirection(move);

            controller.Move(move * Time.deltaTime);
        }
    }

    void emote()
    {
        if (Input.GetKeyDown("q") && isLocalPlayer)
        {
            animator.SetTrigger("isDancing");
        }
    }

    void touch()
    {
        if (isLocalPlayer && !netManager.isPaused)
        {
            RaycastHit hit;
            if (Input.GetButtonDown("Fire1"))
            {
                // Each tag below is tested separately against what the camera centre points at
                // within range; the first hit decides every action this click.
                if (Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, range))
                {
                    if (hit.transform.tag == "colourChange")
                    {
                        if (!NetworkClient.connection.matchStarted)
                        {
                            // Colour can only be cycled in the lobby, before the local connection
                            // has been told a match started.
                            setColour(getNextColour(playerColor));
                        }
                        
                    }
                    if (hit.transform.tag == "startMatch")
                    {
                        startMatch();
                    }
                    if (hit.transform.tag == "Player")
                    {
                        // Only a local imposter in mainScene asks to kill; the server repeats both
                        // checks in kill.
                        if (NetworkClient.connection.imposter && (scene.name == "mainScene"))
                        {
                            kill(hit.transform.gameObject);
                        }
                    }
                    if (hit.transform.tag == "emergency")
                    {
                        emergency();
                    }
                    if (hit.transform.tag == "deadPlayer")
                    {
                        report(hit.transform.GetComponentInChildren<TMP_Text>().text);
                    }
                    if (hit.transform.tag == "grabbable")
                    {
                        makeKinematic(hit.transform.gameObject, true);
                    }
                }
            }

            if (Input.GetButtonUp("Fire1") && grabbableObject)
            {
                makeKinematic(grabbableObject, false);
            }
            if (Input.GetButtonDown("Fire2") && grabbableObject)
            {
                Throw(grabbableObject, cam.transform.forward);
            }
            // Each send moves nextActionTime forward by one timeCut, so while it lags behind
            // Time.time a send happens every frame until it catches up.
            if (Time.time > nextActionTime)
            {
                nextActionTime += timeCut;
                if (grabbableObject)
                {
                    grabbing(grabbableObject, cam.transform.forward, cam.transform.position);
                }
            }
        }
    }

    void talk()
    {
        if (isLocalPlayer)
        {
            // Push-to-talk records up to 60 seconds while c is held and flushes the tail on
            // release; otherwise the microphone runs continuously.
            if (netManager.pushToTalk)
            {
                if (Input.GetKeyDown("c"))
                {
                    startRecording(60);
                }

                if (Input.GetKeyUp("c"))
                {
                    stopRecording();
                }

                if (Input.GetKey("c"))
                {
                    convertRecording();
                }
            }
            else
            {
                // A non-looping 3599-second clip stops by itself when full, so it is restarted
                // here and the read offset goes back to the start.
                if (!Microphone.IsRecording(netManager.InputDevice))
                {
                    startRecording(3599);
                    offSetSamples = 0;
                }
                else
                {
                    convertRecording();
                }
            }
        }
    }

    void Update()
    {
        // With no connection, or once the connection is marked dead, only ghost flight runs: no
        // emotes, touching or talking.
        if (NetworkClient.connection != null && !NetworkClient.connection.dead)
        {            
            groundMovement();
            emote();
            touch();
            talk();
        }
        else
        {
            ghostMovement();
        }
    }

    public override void OnStartServer()
    {
        Debug.Log("player has been spawned on the server");
        if (netManager.mode == NetworkManagerMode.ServerOnly)
        {
            camera.SetActive(false);
        }

    }

    public override void OnStartClient()
    {
        if (isLocalPlayer)
        {
            // Turns off the local player's own AudioSource so incoming voice RPCs for this object
            // are not heard by the speaker.
            GetComponent<AudioSource>().enabled = false;

            //assign the local player's canvas
            GameObject canvas = GameObject.Find("Canvas");
            playerColourPanel = canvas.GetComponent<UIManager>().playerColourPanel;

            //set up the player's name tag
            string newTag;
            if (netManager.nameTag != "")
            {
                newTag = netManager.nameTag;
            }
            else
            {
                // With no saved name, "Player " plus the netId is used and also stored in the
                // manager, so the same name is reused after a scene change.
                newTag = netManager.nameTag = "Player " + GetComponent<NetworkIdentity>().netId;
            }
            setNameTag(newTag);

            //give this player a colour
            if(netManager.playerColour != Color.clear)
            {
                // Color.clear means no colour was saved yet; changeColour saves each new colour to
                // the manager, so a player keeps it across scenes.
                setColour(netManager.playerColour);
            }
            else
            {
                setColour(getRandomColour());
            }

            //put the player on the right layer
            body.layer = LayerMask.NameToLayer("~player");
            nameTag_go.gameObject.layer = LayerMask.NameToLayer("~player");

            //set the scene to reliast who is dead
            scene = SceneManager.GetActiveScene();
            if (scene.name == "lobbyScene")
            {
                netManager.offlineSceneChange();
            }
            
            //send the players, canvas, camera and sensativity to the UI
            canvas.GetComponent<UIManager>().setCam(cam, range);
            // Maps mouse sensitivity to a 0-1 slider by the fourth root of (sensitivity - 10) /
            // 1000; a sensitivity of 26 gives 0.016, about 0.36 on the slider.
            canvas.GetComponent<pauseMenu>().sensitivity.value = Mathf.Pow((camera.GetComponent<mouseLook>().mouseSensitivity - 10) / 1000f, 0.25f);
            // Maps field of view 30-90 onto 0-1; 60 degrees gives 0.5.
            canvas.GetComponent<pauseMenu>().fov.value = ((cam.fieldOfView - 30) / 60);

            //save the player's camera in the network manager
            netManager.localCam = camera;

            //make sure a joining player is ghost if game is in progress
            if (NetworkClient.connection.dead || (!NetworkClient.connection.matchStarted && scene.name == "mainScene"))
            {
                NetworkClient.connection.dead = true;
                NetworkClient.connection.matchStarted = true;
                camera.GetComponent<Camera>().cullingMask |= 1 << LayerMask.NameToLayer("player(ghost)"); 
                preKill(gameObject);  
            }
        }
        else
        {
            // Only the local player's camera renders; every remote copy turns its camera off.
            camera.SetActive(false);
        }
    }

    void startRecording(int length)
    {
        recordedClip = Microphone.Start(netManager.InputDevice, false, length, sampleRate);
    }

    void stopRecording()
    {
        Microphone.End(netManager.InputDevice);
        sendLastrecording();
        offSetSamples = 0;
    }

    void convertRecording()
    {
        // Reads only full 4000-sample chunks that the microphone has already written past; a
        // partial chunk waits for a later frame.
        if(Microphone.GetPosition(netManager.InputDevice) > (offSetSamples + 4000))
        {
            float[] Audiodata = new float[4000];
            recordedClip.GetData(Audiodata, offSetSamples);

            offSetSamples += 4000;
            if(!netManager.pushToTalk)
            {
                // Counts exactly-zero samples; more than micSensitivity of them marks the chunk as
                // silence in open-mic mode.
                int micCount = 0; //reset

                for (int i = 0; i < 4000; i++)
                {
                    if (Audiodata[i] == 0)
                    {
                        micCount += 1;
                    }
                }

                if (micCount > micSensitivity)
                {
                    // Only the first silent chunk after speech sends the end-of-recording signal;
                    // later silent chunks are dropped without a message.
                    if (lastrecordingSent)
                    {
                        sendLastrecording();
                    }
                    lastrecordingSent = false;
                    return;
                }
                else
                {
                    lastrecordingSent = true;
                }
            }

            sendRecording(Audiodata);
        }
    }

    [Command]
    public void sendRecording(float[] Audiodata)
    {
        syncRecording(Audiodata);
    }

    [Command]
    public void sendLastrecording()
    {
        finishRecording();
    }

    /// <summary>
    /// includeOwner is false so the speaker does not receive their own voice.
    /// </summary>
    [ClientRpc(includeOwner = false)]
    public void syncRecording(float[] Audiodata)
    {
        for (int i = 0; i < 4000; i++)
        {
            inBoundAudioBuffer[inBoundAudioBufferIndex++] = Audiodata[i];
        }

        // With sampleRate 4000 each chunk fills the one-second buffer, so every chunk plays as
        // soon as it arrives.
        if (inBoundAudioBufferIndex >= inBoundAudioBuffer.Length)
        {
            playRecording();
        }
    }

    [ClientRpc(includeOwner = false)]
    public void finishRecording()
    {
        // Pads the unused end of the buffer with silence so a partial second can play as a full
        // clip, then playRecording resets the index.
        for (int i = inBoundAudioBufferIndex; i < inBoundAudioBuffer.Length; i++)
        {
            inBoundAudioBuffer[i] = 0f;
        }
        playRecording();
    }

    void playRecording()
    {
        inBoundAudioBufferIndex = 0;
        AudioClip myClip = AudioClip.Create("new Clip", inBoundAudioBuffer.Length, 1, sampleRate, false);
        myClip.SetData(inBoundAudioBuffer, 0);
        GetComponent<AudioSource>().clip = myClip;
        GetComponent<AudioSource>().Play();
    }

    [Command]
    public void grabbing(GameObject go, Vector3 camForward, Vector3 playerPosition)
    {
        go.GetComponent<rigidBodyManager>().grabbing(camForward, playerPosition, grabDistance);
    }

    [Command]
    public void makeKinematic(GameObject go, bool flag)
    {
        // Ignores a request that would not change the state, so repeated presses or releases do
        // nothing.
        if (go.GetComponent<Rigidbody>().isKinematic == flag)
            return;
        go.GetComponent<Rigidbody>().isKinematic = flag;
        assignGrabObject(go, flag);
        if (!flag)
        {
            // Releasing a held object hands it back to physics through rigidBodyManager.Throw with
            // throwableForce and timeCut.
            go.GetComponent<rigidBodyManager>().Throw(throwableForce, timeCut);
        }
    }

    [Command]
    public void Throw(GameObject go, Vector3 direction)
    {
        go.GetComponent<Rigidbody>().isKinematic = false;
        assignGrabObject(go, false);
        go.GetComponent<rigidBodyManager>().Throw(throwableForce, direction);
    }

    /// <summary>
    /// Runs on the owning client: a held object goes to the grabbable layer with trigger colliders,
    /// and a released one goes back to the ground layer with solid colliders.
    /// </summary>
    [TargetRpc]
    public void assignGrabObject(GameObject go, bool flag)
    {
        if(flag)
        {
            go.layer = LayerMask.NameToLayer("grabbable");
            grabbableObject = go;
        }
        else
        {
            go.layer = LayerMask.NameToLayer("ground");
            grabbableObject = null;
        }
        foreach (BoxCollider boxCollider in go.GetComponents<BoxCollider>())
        {
            boxCollider.isTrigger = flag;
        }
        for (int i = 0; i < go.transform.childCount; i++)
        {
            go.transform.GetChild(i).gameObject.layer = flag ? LayerMask.NameToLayer("grabbable") : LayerMask.NameToLayer("ground");
        }
    }

    [Command]
    public void kill(GameObject go)
    {
        // The server checks its own imposter flag and scene again instead of relying on the
        // client's checks.
        if (!GetComponent<NetworkIdentity>().connectionToClient.imposter || SceneManager.GetActiveScene().name != "mainScene")
        {
            return;
        }
        // If fewer than 3 living non-imposters remain, the kill ends the game instead; with 2 left
        // the victim is never marked dead.
        if (checkPlayersLeft() < 3)
        {
            endGame();
            return;
        }
        Clientdeath(go);
        Targetdeath(go.GetComponent<NetworkIdentity>().connectionToClient, go);
        // The server's dead flag is set after the RPCs, and checkPlayersLeft counts it on the next
        // kill or emergency.
        go.GetComponent<NetworkIdentity>().connectionToClient.dead = true;
    }

    [Command]
    public void preKill(GameObject go)
    {
        Clientdeath(go);
    }

    [TargetRpc]
    public void Targetdeath(NetworkConnectionToClient ncc, GameObject go)
    {
        // Runs only on the victim's client, which marks itself dead and gains the ghost layer in
        // its camera so it can see other ghosts.
        NetworkClient.connection.dead = true;
        go.transform.GetComponent<playerManager>().body.layer = LayerMask.NameToLayer("~player");
        go.transform.GetComponent<playerManager>().nameTag_go.gameObject.layer = LayerMask.NameToLayer("~player");
        go.transform.GetComponent<playerManager>().camera.GetComponent<Camera>().cullingMask |= 1 << LayerMask.NameToLayer("player(ghost)");
    }

    [ClientRpc]
    public void Clientdeath(GameObject go)
    {
        playerManager player = go.GetComponent<playerManager>();
        // Spawns a corpse 0.3 units below the victim's body, facing the same way, and copies the
        // body colour and name tag onto it.
        GameObject deadBody = Instantiate(deadPlayer, new Vector3(player.body.transform.position.x, player.body.transform.position.y - 0.3f, player.body.transform.position.z), go.transform.rotation);
        deadBody.transform.GetChild(1).GetComponent<Renderer>().materials[0].SetColor("_Color", player.body.GetComponent<Renderer>().materials[0].GetColor("_Color"));
        deadBody.GetComponentInChildren<TMP_Text>().text = player.nametag;
        player.animator.SetTrigger("isDead");
        player.body.layer = LayerMask.NameToLayer("player(ghost)");
        player.nameTag_go.gameObject.layer = LayerMask.NameToLayer("player(ghost)");
        // Removing the Player tag makes the victim no longer a kill target for raycasts in touch.
        go.transform.tag = "Untagged";
        player.controller.excludeLayers |= 1 << LayerMask.NameToLayer("player(ghost)");

        // Living players mute the victim's voice; dead players leave it on so ghosts can still
        // hear each other.
        if (!NetworkClient.connection.dead)  //keep the dead body's audio source activated if local player is dead
        {
            go.GetComponent<AudioSource>().mute = true;
        }
    }

    [ClientRpc(includeOwner = false)]
    public void ClientPredeath(GameObject go)
    {
        body.layer = LayerMask.NameToLayer("player(ghost)");
        nameTag_go.gameObject.layer = LayerMask.NameToLayer("player(ghost)");
        transform.tag = "Untagged";
        controller.excludeLayers |= 1 << LayerMask.NameToLayer("player(ghost)");

        if (!NetworkClient.connection.dead)  //keep the dead body's audio source activated if local player is dead
        {
            go.GetComponent<AudioSource>().mute = true;
        }
    }

    [Command]
    void startMatch()
    {
        // Only the first start assigns an imposter; the scene change below runs on every call.
        if (!NetworkServer.matchStarted)
        {
            Debug.Log("game Start");
            NetworkServer.matchStarted = true;
            sendStartMatch();
            // Picks the imposter uniformly from all server connections; the host's own connection
            // is one of them when it is playing.
            int i = UnityEngine.Random.Range(0, NetworkServer.connections.Count);

            NetworkConnectionToClient imposter = NetworkServer.connections.ElementAt(i).Value;
            if (!imposter.isReady)
            {
                Debug.Log("client not ready");
            }
            Debug.Log("imposter is: " + imposter.connectionId);

            // Only the chosen client is told it is the imposter; the server flag is set separately
            // on the connection.
            sendmsg(imposter);
            imposter.imposter = true;
        }

        Debug.Log("start match");
        netManager.ServerChangeScene("mainScene");
    }

    [ClientRpc]
    void sendStartMatch()
    {
        NetworkClient.connection.matchStarted = true;
    }

    [TargetRpc]
    void sendmsg(NetworkConnection target)
    {
        Debug.Log("you are the imposter");
        NetworkClient.connection.imposter = true;
    }

    /// <summary>
    /// Counts connections that are neither dead nor imposter, which are the crewmates still alive
    /// on the server.
    /// </summary>
    int checkPlayersLeft()
    {
        int counter = 0;
        foreach (KeyValuePair<int, NetworkConnectionToClient> conn in NetworkServer.connections)
        {
            if (conn.Value.dead == false && conn.Value.imposter == false)
            {
                counter++;
            }
        }

        return counter;
    }

    [Command]
    public void emergency()
    {
        // A meeting with fewer than 2 living crewmates ends the game instead of returning to the
        // lobby with the match still running.
        if (checkPlayersLeft() < 2)
        {
            endGame();
            return;
        }
        Debug.Log("match ending");
        netManager.ServerChangeScene("lobbyScene");
    }

    [Command]
    public void report(string tag)
    {
        Debug.Log("match ending");
        reportRPC(tag);
        netManager.ServerChangeScene("lobbyScene");
    }

    [ClientRpc]
    public void reportRPC(string tag)
    {
        // Runs on every client for the reporter's object, so getTag gives the reporter's name and
        // tag is the corpse's label.
        Debug.Log("Player " + getTag() + " has has reported " + tag);
    }

    void endGame()
    {
        Debug.Log("game ending");
        sendEndGame();

        // Resets the server-side flags of every connection to match what sendEndGame resets on
        // each client.
        foreach (KeyValuePair<int, NetworkConnectionToClient> conn in NetworkServer.connections)
        {
            conn.Value.dead = false;
            conn.Value.imposter = false;
        }
        NetworkServer.matchStarted = false;
        netManager.ServerChangeScene("lobbyScene");
    }

    [ClientRpc]
    public void sendEndGame()
    {
        NetworkClient.connection.matchStarted = false;
        NetworkClient.connection.dead = false;
        NetworkClient.connection.imposter = false;
    }

    [Command]
    void setNameTag(string name)
    {
        nametag = name;
    }

    void nameTagChanged(string Old, string New)
    {
        nameTag_go.text = New;
    }

    Color getRandomColour()
    {
        return colorSet[UnityEngine.Random.Range(0, colorSet.Length)];
    }

    /// <summary>
    /// Cycles colorSet in order: the last colour, or any colour not in the set such as an unset
    /// default, goes to the first entry.
    /// </summary>
    Color getNextColour(Color current)
    {
        for (int i = 0; i < colorSet.Length - 1; i++)
        {
            if (colorSet[i] == current)
            {
                return colorSet[i + 1];
            }
        }

        return colorSet[0];
    }

    [Command]
    void setColour(Color colour)
    {
        playerColor = colour;
    }

    /// <summary>
    /// SyncVar hook: recolours the body on every client, and for the local player also updates the
    /// UI swatch and saves the colour in the manager.
    /// </summary>
    private void changeColour(Color Old, Color New)
    {
        body.GetComponent<Renderer>().materials[0].SetColor("_Color", New);
        if (isLocalPlayer)
        {
            playerColourPanel.GetComponent<RawImage>().color = New;
            netManager.playerColour = playerColor;
        }
    }
}
