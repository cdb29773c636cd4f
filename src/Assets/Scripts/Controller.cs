/*
 * Moves the object each frame from input: a CharacterController added at Start takes horizontal
 * axis motion, then a second Move applies a vertical velocity integrated by hand.
 */
using UnityEngine;

public class Controller : MonoBehaviour
{
    public float playerSpeed = 5.0f;
    public float jumpHeight = 1.0f;
    public float gravityValue = -4.9f;

    public CharacterController controller;
    public Vector3 playerVelocity;

    private void Start()
    {
        controller = gameObject.AddComponent<CharacterController>();
    }

    void Update()
    {
        // Grounded as the last frame's fall left it, before this frame's moves.
        bool grounded = controller.isGrounded;
        if (grounded && playerVelocity.y < 0)
        {
            // Clears the built-up fall speed once landed, so it stops growing while the character
            // stands.
            playerVelocity.y = 0f;
        }

        Vector3 move = new Vector3(Input.GetAxis("Horizontal"), 0, Input.GetAxis("Vertical"));
        controller.Move(move * Time.deltaTime * playerSpeed);

        if (move != Vector3.zero)
        {
            gameObject.transform.forward = move;
        }

        if (Input.GetButtonDown("Jump") && grounded)
        {
            // Upward speed comes from jumpHeight and gravity; with the defaults, sqrt(1 * -3 *
            // -4.9) is about 3.83.
            playerVelocity.y += Mathf.Sqrt(jumpHeight * -3.0f * gravityValue);
        }


        playerVelocity.y += gravityValue * Time.deltaTime;
        controller.Move(playerVelocity * Time.deltaTime);
    }
}
