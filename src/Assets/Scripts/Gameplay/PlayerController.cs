/*
 * Turns player input into first-person control each frame: horizontal look input turns the body,
 * vertical look input tilts the camera, and movement input moves the body relative to where it
 * faces. After moving, it sends the position and camera direction as a UDP datagram every frame.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent (typeof(CharacterController))]
public class PlayerController : MonoBehaviour
{
    int networkID;

    CharacterController cc;
    float camVertRot = 0f;
    Vector2 movementInput;
    Vector2 cameraInput;

    public Camera cam;
    public Vector2 cameraVerticalClamp;
    public float walkSpeed = 1f;
    public float sensitivity = 1f;

    NetworkWriter writer = new NetworkWriter();

    void Awake()
    {
        cc = GetComponent<CharacterController>();
    }

    void Start()
    {
        ToggleCursor(false);
    }

    void Update()
    {
        // The camera update runs first, so movement this frame uses the new yaw in
        // transform.forward and transform.right.
        CameraMovementUpdate();
        MovementUpdate();

        // The writer is reused, so it must be emptied before each datagram.
        writer.Clear();
        writer.WriteUDPDatagram_Movement(transform.position, cam.transform.forward);
        NetworkManager.SendUDPMessage(writer.AsArray());
    }

    void ToggleCursor(bool unlocked)
    {
        Cursor.lockState = unlocked ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = unlocked;
    }

    public void OnMove(InputValue value)
    {
        movementInput = value.Get<Vector2>();
    }

    public void OnCameraMove(InputValue value)
    {
        cameraInput = value.Get<Vector2>();
    }

    public void OnInteract()
    {
        Debug.Log("Interact!");
    }

    void MovementUpdate()
    {
        Vector3 lookRelMovementInput = transform.forward * movementInput.y + transform.right * movementInput.x;
        cc.Move(lookRelMovementInput * walkSpeed * Time.deltaTime);
    }

    void CameraMovementUpdate()
    {
        // Update LOCAL cameras
        transform.Rotate(Vector3.up, cameraInput.x * sensitivity * Time.deltaTime);
        // Pitch is accumulated and clamped between x and y, so with (-80, 80) a pitch of 78 plus 5
        // gives 80; the next line negates it because positive x rotation tilts the camera down.
        camVertRot = Mathf.Clamp(camVertRot + cameraInput.y * sensitivity * Time.deltaTime, cameraVerticalClamp.x, cameraVerticalClamp.y);
        cam.transform.localEulerAngles = new Vector3(-camVertRot, 0);
    }
}
