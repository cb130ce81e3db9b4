/*
 * Drives a top-down strategy camera. The mouse wheel narrows or widens the field of view, and
 * holding the middle button swings the yaw up to 75 degrees either side of the start heading.
 * Pushing the cursor against a screen edge slides the camera over the ground with cubic
 * acceleration. After each edge-scroll frame, and after FocusCameraOnCell, ClampViewToMapBounds
 * casts screen rays onto a horizontal plane and shifts the camera so the view stays over the map.
 * ChangePlayerView sets the start pose from the spawn point, and the reset key returns the camera
 * to that pose.
 */
using UnityEngine;
using Assets.Scripts.MapDefiners;

[RequireComponent(typeof(Camera))]
public class FreeFlyCamera2 : MonoBehaviour
{
    private CursorLockMode _wantedMode;
    /// <summary>
    /// Time, in seconds, that edge movement has gone on, scaled by (acceleration factor - 1); it is
    /// zeroed on any frame without movement.
    /// </summary>
    private float _currentIncreaseMem = 0;
    private Vector3 _initPosition;
    private Vector3 _initRotation;
    /// <summary>
    /// Yaw base for every orientation change; the flag makes sure it is captured once, so calling
    /// ChangePlayerView twice never stacks two 180 degree turns.
    /// </summary>
    private Vector3 _sceneRotation;
    private bool _sceneRotationSaved;
    /// <summary>
    /// Middle-button yaw offset measured from _initRotation.y, kept in -75..75.
    /// </summary>
    private float currentYaw;

    /// <summary>
    /// Filled in Start from the player's spawn point; ChangePlayerView places the camera relative
    /// to it.
    /// </summary>
    public Vector3 spawnPointPos;
    public MapArea mapArea;
    public bool oppositeOrientation;

    //Setup variables
    [Space()]
    [SerializeField]
    [Tooltip("The script is currently active")]
    private bool _active = true;

    [Space()]
    [SerializeField]
    [Tooltip("Camera rotation by mouse movement is active")]
    private bool _enableRotation = true;
    [SerializeField]
    [Tooltip("Sensitivity of mouse rotation")]
    private float _mouseSense = 1.8f;

    [Space()]
    [SerializeField]
    [Tooltip("Camera zooming in/out by 'Mouse Scroll Wheel' is active")]
    private bool _enableTranslation = true;
    [SerializeField]
    [Tooltip("Velocity of camera zooming in/out")]
    private float _translationSpeed = 55f;

    [Space()]
    [SerializeField]
    [Tooltip("Camera movement by 'W','A','S','D','Q','E' keys is active")]
    private bool _enableMovement = true;
    [SerializeField]
    [Tooltip("Camera movement speed")]
    public float _movementSpeed = 10f;
    [SerializeField]
    [Tooltip("Speed of the quick camera movement when holding the 'Left Shift' key")]
    private float _boostedSpeed = 50f;
    [SerializeField]
    [Tooltip("Boost speed")]
    private KeyCode _boostSpeed = KeyCode.LeftShift;
    [SerializeField]
    [Tooltip("Move up")]
    private KeyCode _moveUp = KeyCode.E;
    [SerializeField]
    [Tooltip("Move down")]
    private KeyCode _moveDown = KeyCode.Q;

    [Space()]
    [SerializeField]
    [Tooltip("Acceleration at camera movement is active")]
    private bool _enableSpeedAcceleration = true;
    [SerializeField]
    [Tooltip("Rate which is applied during camera movement")]
    private float _speedAccelerationFactor = 2.5f;

    [Space()]
    [SerializeField]
    [Tooltip("This keypress will move the camera to initialization position")]
    private KeyCode _initPositonButton = KeyCode.R;

    /// <summary>
    /// Per-frame movement multiplier; it equals Time.deltaTime when acceleration is off or the
    /// camera is still.
    /// </summary>
    private float _currentIncrease = 1;

    /// <summary>
    /// Distance in screen pixels from an edge at which edge scrolling starts.
    /// </summary>
    [SerializeField]
    public float screenEdgeThreshold = 12f;

    /// <summary>Насколько верх кадра может выйти за дальнюю границу карты, в долях от высоты видимой области (0.5 = на половину кадра)</summary>
    [SerializeField]
    [Tooltip("Насколько верх кадра может выйти за дальнюю границу карты, в долях от высоты видимой области (0.5 = на половину кадра)")]
    public float topOverscrollFactor = 0.5f;

    /// <summary>Насколько кадр может выйти за левую/правую границу MapArea, в долях от ширины видимой области (0.5 = на половину кадра)</summary>
    [SerializeField]
    [Tooltip("Насколько кадр может выйти за левую/правую границу MapArea, в долях от ширины видимой области (0.5 = на половину кадра)")]
    public float sideOverscrollFactor = 0.5f;

    /// <summary>
    /// Degrees of field of view per wheel notch.
    /// </summary>
    public float zoomSpeed = 1f;
    public float minFOV = 20f;
    public float maxFOV = 80f;
    public float YRotateSpeed = 100f;
    public float MapWidth = 500f;
    public float MapHeight = 500f;
    /// <summary>
    /// Offset along z between the spawn point and the camera, applied toward whichever side the
    /// camera looks from.
    /// </summary>
    public float zDistance = 495f;


    void Awake()
    {
        if (!_sceneRotationSaved)
        {
            _sceneRotation = transform.eulerAngles;
            _sceneRotationSaved = true;
        }

        if (mapArea == null)
        {
            mapArea = FindAnyObjectByType<MapArea>();
        }

        // These replace any inspector values on every Awake.
        MapWidth = 1100;
        MapHeight = 1240;
    }

    void Start()
    {
        // Without a spawn point the camera keeps its scene pose.
        if (ClientManager.InfoAboutMe.getPlayerSpawnPoint() != null)
        {
            spawnPointPos = ClientManager.InfoAboutMe.getPlayerSpawnPoint().getPosition();
            AutoRotateCameraBasedOnUnits();
        }
    }


    public void AutoRotateCameraBasedOnUnits()
    {
        // A spawn point beyond the map centre on z means the player sits on the far side, so the
        // camera is flipped to look back toward negative z.
        bool oppositeOrientation_ = spawnPointPos.z > mapArea.getCenterMap().z;
        ChangePlayerView(oppositeOrientation_);
    }

    /// <summary>
    /// Builds the start pose from the saved scene rotation and spawnPointPos, keeps the current
    /// height, and stores the result as the reset pose and the yaw base.
    /// </summary>
    public void ChangePlayerView(bool oppositeOrientation)
    {
        this.oppositeOrientation = oppositeOrientation;

        if (!_sceneRotationSaved)
        {
            _sceneRotation = transform.eulerAngles;
            _sceneRotationSaved = true;
        }

        Vector3 finalRotation = _sceneRotation;
        if (oppositeOrientation)
        {
            // With a scene yaw of 0 the flipped view gets a yaw of 180, facing negative z.
            finalRotation.y += 180f;
        }
        transform.eulerAngles = finalRotation;

        // The new rotation is the new yaw base, so the old middle-button offset is dropped.
        currentYaw = 0f;

        Vector3 finalPosition = transform.position;
        finalPosition.x = spawnPointPos.x;
        // With spawn z = 100 and zDistance = 495, the normal view puts the camera at z = -395 and
        // the flipped view at z = 595; either way the camera stands behind the spawn point as seen
        // along its view direction.
        finalPosition.z = oppositeOrientation ?
            spawnPointPos.z + zDistance :
            spawnPointPos.z - zDistance;
        transform.position = finalPosition;

        // The reset key and middle-button rotation both read these.
        _initPosition = transform.position;
        _initRotation = transform.eulerAngles;
    }

    /// <summary>
    /// Draws the cursor position and the camera's x and z on screen on every GUI event.
    /// </summary>
    void OnGUI()
    {
        Vector3 pos = Input.mousePosition;
        
        GUI.Label(new Rect(10, 10, 200, 20), string.Format("Mouse X: {0}, : {1}", pos.x, pos.y));
        GUI.Label(new Rect(10, 40, 200, 20), string.Format("camera x: {0}, z: {1}", transform.position.x, transform.position.z));
    }

    void OnEnable()
    {
        if (_active)
        {
            // _wantedMode only records a lock request; Cursor.lockState is not changed here.
            _wantedMode = CursorLockMode.Locked;
        }
    }

    /// <summary>
    /// Sets _currentIncrease. With factor 2.5 and deltaTime 0.02, the accumulator grows by 0.03
    /// each moving frame. After one second it is 1.5, so the increase is 0.02 * (1 + 3.375) =
    /// 0.0875, about 4.4 times the still speed.
    /// </summary>
    private void CalculateCurrentIncrease(bool moving)
    {
        _currentIncrease = Time.deltaTime;

        // Disabling acceleration or stopping drops the build-up, so the next movement starts from
        // base speed.
        if (!_enableSpeedAcceleration || (_enableSpeedAcceleration && !moving))
        {
            _currentIncreaseMem = 0;
            return;
        }

        _currentIncreaseMem += Time.deltaTime * (_speedAccelerationFactor - 1);
        _currentIncrease = Time.deltaTime + Mathf.Pow(_currentIncreaseMem, 3) * Time.deltaTime;
    }

    void Update()
    {
        if (!_active) return;
        // Input from an unfocused window, such as a cursor resting on a screen edge, is ignored.
        if (!Application.isFocused) return;

        if (_enableTranslation)
        {
            Camera cam = GetComponent<Camera>();
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // A positive wheel delta zooms in; one notch at zoomSpeed 1 turns FOV 60 into 59,
                // and the result is clamped to minFOV..maxFOV.
                cam.fieldOfView -= scroll * zoomSpeed;
                cam.fieldOfView = Mathf.Clamp(cam.fieldOfView, minFOV, maxFOV);
            }
        }

        // While the middle button is held, the early return skips edge movement, clamping and the
        // reset key for that frame.
        if (Input.GetMouseButton(2))
        {
            float mouseX = Input.GetAxis("Mouse X") * YRotateSpeed * Time.deltaTime;
            currentYaw = Mathf.Clamp(currentYaw + mouseX, -75f, 75f);
            // The yaw is rebuilt from the stored base each frame, which keeps the -75..75 limit
            // relative to the start heading.
            float finalYaw = _initRotation.y + currentYaw;
            transform.rotation = Quaternion.Euler(transform.eulerAngles.x, finalYaw, transform.eulerAngles.z);
            return;
        }
        if (_enableMovement)
        {
            Vector3 moveDirection = Vector3.zero;
           
            float currentSpeed = Input.GetKey(_boostSpeed) ? _boostedSpeed : _movementSpeed;

            Vector3 mousePos = Input.mousePosition;
            Vector3 forward = transform.forward;
            // Flattening forward keeps edge scrolling horizontal whatever the pitch. If the camera
            // looks straight down, Normalize leaves a zero vector and the top and bottom edges do
            // nothing.
            forward.y = 0;
            forward.Normalize();

            // Corner positions add two directions, giving diagonal movement.
            if (mousePos.x <= screenEdgeThreshold)
            {
                moveDirection -= transform.right;
            }

            // AVERAGE RIGHT
            if (mousePos.x >= Screen.width - screenEdgeThreshold)
            {
                moveDirection += transform.right;
            }

            if (mousePos.y <= screenEdgeThreshold)
            {
                moveDirection -= forward;
            }

            if (mousePos.y >= Screen.height - screenEdgeThreshold)
            {
                moveDirection += forward;
            }

            // This runs on every frame, so any frame without edge contact resets the acceleration.
            CalculateCurrentIncrease(moveDirection != Vector3.zero);

            if (moveDirection != Vector3.zero)
            {
                // Normalizing keeps diagonal speed equal to straight speed.
                moveDirection = moveDirection.normalized;
                // At speed 10 and increase 0.02, the camera moves 0.2 units this frame.
                transform.position += moveDirection * currentSpeed * _currentIncrease;
            }

            if (mapArea != null)
            {
                // Runs even without movement, so a zoom that widens the view past the map is
                // corrected too.
                ClampViewToMapBounds();
            }
         }

        if (Input.GetKeyDown(_initPositonButton))
        {
            // Returns to the pose stored by ChangePlayerView.
            transform.position = _initPosition;
            transform.eulerAngles = _initRotation;
            currentYaw = 0f;   // поворот средней кнопкой отсчитывается заново от начального
        }

        
    }

    /// <summary>
    /// Keeps the visible ground over the map: x is limited to the MapArea span and z to the terrain
    /// depth, with a set overscroll past the far edge and the sides. The camera's height and
    /// rotation stay as they are.
    /// </summary>
    private void ClampViewToMapBounds()
    {
        Camera cam = GetComponent<Camera>();
        if (cam == null)
        {
            return;
        }

        // activeTerrain can be null when no terrain is loaded; the method then does nothing.
        Terrain terrain = Terrain.activeTerrain;
        if (terrain == null || mapArea == null)
        {
            return;
        }

        Vector3 terrainMin = terrain.transform.position;
        Vector3 terrainSize = terrain.terrainData.size;

        Vector3 areaPos = mapArea.getPosition();
        float minX = areaPos.x;
        float maxX = areaPos.x + mapArea.GetWidth();
        // Depth limits come from the terrain, while width limits come from MapArea.
        float minZ = terrainMin.z;
        float maxZ = terrainMin.z + terrainSize.z;

        // The plane sits at the terrain origin's height and ignores the terrain's relief.
        Plane groundPlane = new Plane(Vector3.up, terrainMin);
        // These are screen pixel positions, as ScreenPointToRay expects, despite the viewport
        // names.
        Vector3 viewportCenter = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        Vector3 viewportBottom = new Vector3(Screen.width * 0.5f, 0f, 0f);
        Vector3 viewportTop = new Vector3(Screen.width * 0.5f, Screen.height, 0f);
        Vector3 viewportLeft = new Vector3(0f, Screen.height * 0.5f, 0f);
        Vector3 viewportRight = new Vector3(Screen.width, Screen.height * 0.5f, 0f);

        Ray centerRay = cam.ScreenPointToRay(viewportCenter);
        Ray bottomRay = cam.ScreenPointToRay(viewportBottom);
        Ray topRay = cam.ScreenPointToRay(viewportTop);
        Ray leftRay = cam.ScreenPointToRay(viewportLeft);
        Ray rightRay = cam.ScreenPointToRay(viewportRight);

        // Plane.Raycast returns false when a ray runs parallel to the plane or meets it behind the
        // camera, for example above the horizon.
        bool centerHit = groundPlane.Raycast(centerRay, out float centerDist);
        bool bottomHit = groundPlane.Raycast(bottomRay, out float bottomDist);
        bool topHit = groundPlane.Raycast(topRay, out float topDist);
        bool leftHit = groundPlane.Raycast(leftRay, out float leftDist);
        bool rightHit = groundPlane.Raycast(rightRay, out float rightDist);

        if (!centerHit)
        {
            // When the view centre misses the ground, the camera's own x and z are clamped
            // instead.
            Vector3 finalPositionFallback = transform.position;
            finalPositionFallback.x = Mathf.Clamp(finalPositionFallback.x, minX, maxX);
            finalPositionFallback.z = Mathf.Clamp(finalPositionFallback.z, minZ, maxZ);
            transform.position = finalPositionFallback;
            return;
        }

        Vector3 centerPoint = centerRay.GetPoint(centerDist);
        // Keeps the camera-to-ground offset so a corrected ground point maps back to a camera
        // position.
        Vector3 cameraToCenter = centerPoint - transform.position;

        float adjustedCenterZ = centerPoint.z;
        // When both the top and bottom rays hit, their edge checks handle z; otherwise the centre
        // point is clamped directly.
        adjustedCenterZ = (bottomHit && topHit) ? centerPoint.z : Mathf.Clamp(centerPoint.z, minZ, maxZ);

        Vector3 adjustedCenterPoint = new Vector3(centerPoint.x, centerPoint.y, adjustedCenterZ);
        Vector3 requiredCameraPosition = adjustedCenterPoint - cameraToCenter;

        float requiredShiftZ = 0f;
        // The bottom edge must stay inside the terrain depth, with no overscroll.
        if (bottomHit)
        {
            Vector3 bottomPoint = bottomRay.GetPoint(bottomDist);
            if (bottomPoint.z < minZ)
            {
                requiredShiftZ = minZ - bottomPoint.z;
            }
            else if (bottomPoint.z > maxZ)
            {
                requiredShiftZ = maxZ - bottomPoint.z;
            }
        }

        // The top edge may pass the far limit by a share of the visible depth. With the top at z
        // 1300, the bottom at 900, factor 0.5 and maxZ 1000, the allowed limit is 1200, so the
        // shift is -100.
        if (topHit)
        {
            Vector3 topPoint = topRay.GetPoint(topDist);
            float allowedMinZ = minZ;
            float allowedMaxZ = maxZ;

            if (bottomHit)
            {
                Vector3 bottomPoint = bottomRay.GetPoint(bottomDist);
                float overscrollAmount = Mathf.Abs(topPoint.z - bottomPoint.z) * Mathf.Max(0f, topOverscrollFactor);
                // In the flipped view the top of the frame has the smaller z, so the allowance
                // goes on the min side.
                if (topPoint.z >= bottomPoint.z)
                {
                    allowedMaxZ += overscrollAmount;
                }
                else
                {
                    allowedMinZ -= overscrollAmount;
                }
            }

            // A top-edge shift replaces any bottom-edge shift; the top wins when both are out.
            if (topPoint.z < allowedMinZ)
            {
                requiredShiftZ = allowedMinZ - topPoint.z;
            }
            else if (topPoint.z > allowedMaxZ)
            {
                requiredShiftZ = allowedMaxZ - topPoint.z;
            }
        }

        requiredCameraPosition.z += requiredShiftZ;

        // Calculate shift for left/right (X)
        float requiredShiftX = 0f;
        if (leftHit && rightHit)
        {
            // Both viewport edges hit floor - check distance
            Vector3 leftPoint = leftRay.GetPoint(leftDist);
            Vector3 rightPoint = rightRay.GetPoint(rightDist);
            // The min and max keep this correct in the flipped view, where the left ray lands at
            // the larger x.
            float leftX = Mathf.Min(leftPoint.x, rightPoint.x);
            float rightX = Mathf.Max(leftPoint.x, rightPoint.x);
            
            float visibleWidth = rightX - leftX;
            // With map x 0..1100, a visible width of 400 and factor 0.5, the allowed span is
            // -200..1300. A left point at -250 then gives a shift of +50.
            float overscaleAmount = visibleWidth * Mathf.Max(0f, sideOverscrollFactor);
            float minAllowedX = minX - overscaleAmount;
            float maxAllowedRightX = maxX + overscaleAmount;
            
            // Width can only fill the span when the factor is zero; the frame is then centred on
            // the map.
            if (visibleWidth >= (maxAllowedRightX - minAllowedX))
            {
                // Too wide to fit - center on map
                requiredShiftX = (minX + maxX) * 0.5f - (leftX + rightX) * 0.5f;
            }
            else if (leftX < minAllowedX)
            {
                // Left point out of bound
                requiredShiftX = minAllowedX - leftX;
            }
            else if (rightX > maxAllowedRightX)
            {
                // Right point out of bound
                requiredShiftX = maxAllowedRightX - rightX;
            }
        }
        else
        {
            // Edge cases - only one edge hit floor
            if (leftHit)
            {
                Vector3 leftPoint = leftRay.GetPoint(leftDist);
                if (leftPoint.x < minX)
                {
                    requiredShiftX = minX - leftPoint.x;
                }
            }
            if (rightHit)
            {
                Vector3 rightPoint = rightRay.GetPoint(rightDist);
                if (rightPoint.x > maxX)
                {
                    requiredShiftX = maxX - rightPoint.x;
                }
            }
        }

        requiredCameraPosition.x = requiredCameraPosition.x + requiredShiftX;

        // This rebuilds the current height, so only x and z are corrected.
        float terrainY = transform.position.y - terrainMin.y;
        requiredCameraPosition.y = terrainMin.y + terrainY;
        
        transform.position = requiredCameraPosition;
    }
    
    /// <summary>
    /// Slides the camera horizontally so the screen centre looks at the cell's centre, keeping
    /// height and rotation. A null cell or a missing Camera does nothing.
    /// </summary>
    public void FocusCameraOnCell(HexCellRuntime cell)
    {
        if (cell == null)
        {
            return;
        }

        Camera cam = GetComponent<Camera>();
        if (cam == null)
        {
            return;
        }

        Vector3 cellCenter = cell.getWorldCoordCenter();

        // The plane is set at the cell's own height, so the centre ray lands on the cell rather
        // than on the terrain origin height.
        Plane floorPlane = new Plane(Vector3.up, cellCenter);
        Vector3 screenCenter = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        Ray cameraRay = cam.ScreenPointToRay(screenCenter);

        if (floorPlane.Raycast(cameraRay, out float hitDistance))
        {
            Vector3 floorHitPoint = cameraRay.GetPoint(hitDistance);
            // If the centre ray hits at (10, y, 20) and the cell is at (15, y, 18), the camera
            // moves by +5 in x and -2 in z.
            Vector3 offsetToAdjust = cellCenter - floorHitPoint;

            Vector3 newPosition = transform.position;
            newPosition.x += offsetToAdjust.x;
            newPosition.z += offsetToAdjust.z;
            transform.position = newPosition;

            if (mapArea != null)
            {
                ClampViewToMapBounds();
            }
        }
        else
        {
            // When the centre ray misses the plane, the camera is put directly over the cell in x
            // and z.
            Vector3 newPosition = transform.position;
            newPosition.x = cellCenter.x;
            newPosition.z = cellCenter.z;
            transform.position = newPosition;

            if (mapArea != null)
            {
                ClampViewToMapBounds();
            }
        }
    }
}
