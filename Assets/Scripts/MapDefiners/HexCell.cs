/*
 * Builds and maintains the visuals and collider of one hex map cell: a mesh from HexMetrics, a
 * mesh collider, a fog child, a highlight child and a glowing LineRenderer outline along the
 * corners, which a slope can tilt. DrawCell is the central rebuild path; Initialize, RefreshCell
 * and the passability setters lead into it, RepairRendering falls back to it, and it in turn sets
 * fog and outline geometry. Blocked cells get no visuals and a disabled collider. When the
 * graphics device is Null, rendering work is skipped, while mesh and collider setup still run.
 * Materials are created lazily in static caches shared by all cells, and color changes go through
 * per-renderer material instances.
 */
using UnityEngine;
namespace Assets.Scripts.MapDefiners
{
    /// <summary>
    /// The attribute makes Unity add a MeshFilter, MeshRenderer and MeshCollider to the object; a
    /// BoxCollider is not required and is only disabled by DrawCell if present.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider))]
    public class HexCell : MonoBehaviour
    {
        /// <summary>
        /// Identity of the cell: Equals, GetHashCode and ToString use only this value, and mesh
        /// names and warnings include it.
        /// </summary>
        [SerializeField]
        public Vector2Int OffsetCoordinates;

        /// <summary>
        /// Passed to HexMetrics for both the mesh and the outline corners, so a change takes effect
        /// only on the next DrawCell or UpdateGlowGeometry.
        /// </summary>
        public float hexSize;
        public HexMetrics.HexOrientation orientation;
        [SerializeField]
        public float elevation = 0f;
        [SerializeField]
        public HexMetrics.EdgeDirection slopeDirection = HexMetrics.EdgeDirection.None;
        /// <summary>
        /// Blocked is the only value this class treats differently: it hides borders, disables the
        /// collider and makes isOK false; All and InfantryOnly are drawn the same way here.
        /// </summary>
        public enum CellPassability
        {
            Blocked,
            All,
            InfantryOnly,
        }
        /// <summary>
        /// Records who set passability, so ApplyAutoPassabilityDecision can leave manually chosen
        /// cells alone.
        /// </summary>
        public enum PassabilityOrigin
        {
            Auto, // determined by station placement/rules
            Manual // chosen by human
        }
        /// <summary>
        /// Nullable so the graphics device type is read once, on first access, and then shared by
        /// all cells.
        /// </summary>
        private static bool? _isHeadless;
        private static bool IsHeadless
        {
            get
            {
                if (_isHeadless == null)
                {
                    // A Null device type means nothing is rendered, so renderer and LineRenderer
                    // work is skipped while meshes and colliders are still set up.
                    _isHeadless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
                }
                return _isHeadless.Value;
            }
        }

        
        /// <summary>
        /// Starts true, so the first DrawCell on a rendering device shows the fog child.
        /// </summary>
        private bool isFogged = true;
        /// <summary>
        /// Static caches shared by every cell; ClearStaticMaterials drops these references so the
        /// getters create them again.
        /// </summary>
        private static Material fogMaterial;
        private static Material defaultMaterial;
        private static Material highlightMaterial;

        /// <summary>
        /// Scaled by 1.2 and clamped to at least 0.06 to give the outline width; the default 0.85
        /// gives 1.02 units.
        /// </summary>
        public float borderWidth = 0.85f;
        /// <summary>
        /// Read by DrawCell and RepairRendering to decide whether the outline is drawn; the
        /// passability setters set it false for Blocked cells.
        /// </summary>
        public bool isBorderVisible = true;

        [SerializeField]
        public CellPassability passability = CellPassability.All;
        // --- LineRenderer glow (smooth, non-pixelated) ---
        private LineRenderer _glowLR;
        /// <summary>
        /// Shared by every cell's outline; unlike the other static materials, ClearStaticMaterials
        /// does not reset it.
        /// </summary>
        private static Material _glowMat;



        // --- Initialization ---
        public void Initialize(Vector2Int offsetCoordinates, float hexSize, HexMetrics.HexOrientation orientation, CellPassability passability = CellPassability.All)
        {
            OffsetCoordinates = offsetCoordinates;
            this.hexSize = hexSize;
            this.orientation = orientation;
            this.passability = passability;
            // Initialize always marks the origin as Auto, so a cell initialized again loses any
            // earlier Manual origin.
            passabilityOrigin = PassabilityOrigin.Auto;

            // Blocked cells return before DrawCell, so they get no mesh here and their collider
            // and outline are left as they are.
            if (passability == CellPassability.Blocked)
            {
                return;
            }

            DrawCell();
        }

        // --- Draw/rebuild the visual ---
        public void DrawCell()
        {
            var col = GetComponent<Collider>();

            // Hide and disable collider when blocked (headless SAFE)
            if (passability == CellPassability.Blocked)
            {
                if (!IsHeadless) HideBorders();                 // touches LineRenderer -> skip in batchmode
                if (col != null) col.enabled = false;           // allowed in headless
                return;
            }

            // Visible cell (headless: keep collider enabled)
            if (!IsHeadless)
            {
                // A cell that was blocked and becomes passable gets its collider switched back on
                // here.
                col.enabled = true;
            }

            // The MeshFilter keeps this mesh; SetFog and SetSelectionHighlight later copy it from
            // the MeshFilter into their child objects.
            var mesh = HexMetrics.CreateHexMesh(hexSize, orientation);
            if (mesh == null)
            {
                Debug.LogWarning($"CreateHexMesh returned null for cell {OffsetCoordinates}");
                return;
            }
            mesh.name = $"HexMesh_{OffsetCoordinates.x}_{OffsetCoordinates.y}";

            // An invalid mesh is still stored on the MeshFilter, but the method returns before
            // fog, collider and outline, which would be built from it.
            if (mesh.vertexCount < 3 || mesh.triangles == null || mesh.triangles.Length < 3)
            {
                Debug.LogWarning($"Hex mesh invalid (too few vertices/triangles) for cell {OffsetCoordinates}");
                GetComponent<MeshFilter>().sharedMesh = mesh;
                return;
            }

            // Any NaN or infinite coordinate takes the same early exit, leaving the collider with
            // whatever mesh it had before.
            foreach (var v in mesh.vertices)
            {
                if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
                    float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))
                {
                    Debug.LogWarning($"Hex mesh contains NaN/Inf vertex for cell {OffsetCoordinates}. Skipping collider assignment.");
                    GetComponent<MeshFilter>().sharedMesh = mesh;
                    return;
                }
            }

            var meshFilter = GetComponent<MeshFilter>();
            if (meshFilter != null) meshFilter.sharedMesh = mesh;

            // fog and renderers can remain (not called headless)
            if (!IsHeadless) SetFog(isFogged);

            // ---- Collider section ----
            var meshCollider = GetComponent<MeshCollider>();
            var box = GetComponent<BoxCollider>();
            // Only the hex-shaped MeshCollider should respond, so any BoxCollider on the object is
            // turned off.
            if (box != null) box.enabled = false;  // allowed headless

            if (meshCollider != null)
            {
                meshCollider.enabled = true; // allowed headless

                try
                {
                    // Clearing the reference first makes the collider take the mesh as a fresh
                    // assignment; an exception is swallowed, so drawing goes on to the outline
                    // with the collider possibly left without a mesh.
                    meshCollider.sharedMesh = null;
                    meshCollider.sharedMesh = mesh;
                }
                catch (System.Exception) { }
            }

            // ---- Border visuals (Line Renderer) but skip entirely in headless ----
            if (IsHeadless) return;

            // DrawBorders sets up the child line and caches it in _glowLR, and UpdateGlowGeometry
            // then writes corners and width through that cached renderer.
            if (isBorderVisible)
            {
                DrawBorders();
                UpdateGlowGeometry(borderWidth);
            }
            else
            {
                HideBorders(); // only disables components (safe), but can skip too if you prefer
            }
        }


        /// <summary>
        /// Returns the six outline corners; with a slope, the edge starting at slopeDirection stays
        /// at height 0, its two outer neighbours rise to half of HEX_TOP, and the opposite edge
        /// rises to HEX_TOP. For index 0: corners 0 and 1 at y 0, corners 5 and 2 at y 10, corners
        /// 3 and 4 at y 20.
        /// </summary>
        public Vector3[] GetCorners() {
            // Base corners (flat top)
            float HEX_TOP = 20f;
            var corners = HexMetrics.Corners(hexSize, orientation);

            if (slopeDirection == HexMetrics.EdgeDirection.None)
                return corners;

            // Convert direction of slope into index
            int slopeIndex = (int)slopeDirection;
            int next = (slopeIndex + 1) % 6;

            // Flatten the two base corners of the sloped edge
            corners[slopeIndex].y = 0f;
            corners[next].y = 0f;

            // Flatten the opposite edge -> neighboring corners
            int prev = (slopeIndex + 5) % 6;           // one before slopeIndex
            int afterNext = (next + 1) % 6;

            // Lifting these corners to 10 would lengthen their edges, so AdjustPointB pulls each
            // one horizontally toward its flat corner to keep the edge length.
            corners[prev] = AdjustPointB(corners[slopeIndex], corners[prev], HEX_TOP * 0.5f);     // prev is a neighbor of points of edge
            corners[afterNext] = AdjustPointB(corners[next], corners[afterNext], HEX_TOP * 0.5f);

            // Raise the opposite edge (from slopeDir+3 to slopeDir+4)
            int oppA = (slopeIndex + 3) % 6;
            int oppB = (slopeIndex + 4) % 6;

            corners[oppA].y = HEX_TOP;
            corners[oppB].y = HEX_TOP;

            return corners;
        }

        /// <summary>
        /// Lifts B to newY while keeping its original 3D distance from A, shortening B's horizontal
        /// offset along the same direction. Example: A and B 5 apart at equal height, newY 3 above
        /// A: the offset becomes sqrt(25 - 9) = 4. If the rise exceeds the distance, the offset
        /// becomes 0 and B sits straight above A.
        /// </summary>
        Vector3 AdjustPointB(Vector3 pointPositionA, Vector3 pointPositionB, float newY)
        {
            // Measured before B's height changes, so this is the length to preserve.
            var pointsDistance = Vector3.Distance(pointPositionA, pointPositionB);
            pointPositionB.y = newY;

            Vector3 fixVector = new Vector3(
                pointPositionB.x - pointPositionA.x,
                0f,
                pointPositionB.z - pointPositionA.z
            );

            float length = fixVector.magnitude;
            float yDelta = newY - pointPositionA.y;
            float horizSq = (pointsDistance * pointsDistance) - (yDelta * yDelta);
            float newXZ = horizSq > 0f ? Mathf.Sqrt(horizSq) : 0f;

            if (length > 0.001f)
            {
                Vector3 fix = fixVector.normalized * newXZ;
                pointPositionB.x = pointPositionA.x + fix.x;
                pointPositionB.z = pointPositionA.z + fix.z;
            }
            else
            {
                // degenerate: points on top of each other -> just keep B above A
                pointPositionB.x = pointPositionA.x;
                pointPositionB.z = pointPositionA.z;
            }

            return pointPositionB;
        }

        /// <summary>
        /// Only records the last call; the visible change is the outline color below.
        /// </summary>
        bool isSelected = false;
        public void setSelected(bool selected)
        {
            isSelected = selected;
            if (isSelected)
            {
                // Selection turns the outline green with sorting order 10; ChangeBorderColor does
                // nothing if the glow child does not exist yet.
                ChangeBorderColor(new Color(0, 0.8f, 0, 0.9f), 10);
                // ShowBorders enables the outline whatever its argument; the argument only updates
                // isBorderVisible for later DrawCell and RepairRendering calls.
                ShowBorders(isBorderVisible);
            }
            else
            {
                // Deselecting restores the same orange that GetGlowMaterial assigns by default.
                ChangeBorderColor(new Color(1f, 0.35f, 0.1f, 0.5f), 10);
                if (isBorderVisible)
                {
                    ShowBorders(true);
                }
                else
                {
                    HideBorders();
                }
            }
        }

        public void ShowBorders(bool borderVisible = true)
        {
            isBorderVisible = borderVisible;
            // Geometry is recomputed before enabling, so the outline matches the current slope and
            // borderWidth.
            UpdateGlowGeometry(borderWidth);
            EnsureGlowLine().enabled = true;

            // make sure the old Line Renderer stays off
            var oldLr = GetComponent<LineRenderer>();
            // A LineRenderer directly on the cell object is kept off so only the child outline
            // shows.
            if (oldLr != null) oldLr.enabled = false;
        }

        public void HideBorders()
        {
            isBorderVisible = false;
            // Only disables the renderer; the child object and its positions stay for the next
            // ShowBorders.
            if (_glowLR != null) _glowLR.enabled = false;
        }   

        void DrawBorders()
        {
            // your corners already respect slope etc.
            Vector3[] pos = GetCorners();

            // find or add the visual line child
            string borderObjectName = "HexCellGlowLine";
            // The child is looked up by the same name that EnsureGlowLine and the color methods
            // use, so every path shares one outline object.
            Transform border = transform.Find(borderObjectName);
            LineRenderer lr;

            if (border == null)
            {
                var go = new GameObject(borderObjectName);
                go.transform.SetParent(transform, false);
                lr = go.AddComponent<LineRenderer>();
            }
            else
            {
                lr = border.GetComponent<LineRenderer>();
                if (lr == null) lr = border.gameObject.AddComponent<LineRenderer>();
            }

            // The child may have been deactivated elsewhere, so both the object and the renderer
            // are switched on.
            lr.gameObject.SetActive(true);
            lr.enabled = true;

            // closed loop: repeat the first point at the end
            lr.positionCount = pos.Length + 1;
            for (int i = 0; i < pos.Length; i++) lr.SetPosition(i, pos[i]);
            lr.SetPosition(pos.Length, pos[0]);

            // look & shading
            float width = Mathf.Max(0.06f, borderWidth * 1.2f);
            lr.startWidth = width;
            lr.endWidth = width;

            // constant width along the line
            var curve = new AnimationCurve();
            curve.AddKey(0f, width);
            curve.AddKey(1f, width);
            lr.widthCurve = curve;

            // smooth round caps/corners (these smooth miter artifacts)
            lr.numCornerVertices = 8;   // smoother corners
            lr.numCapVertices = 8;   // smoother caps
            lr.alignment = LineAlignment.View;
            // Positions are taken relative to the child's transform, so the outline moves with the
            // cell.
            lr.useWorldSpace = false;
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.generateLightingData = false;

            // draw on top of tiles & terrain
            lr.sortingOrder = 100;

            // material serves as the glow quad/particle
            lr.sharedMaterial = GetGlowMaterial();

            // keep the old Line Renderer disabled if present
            _glowLR = lr;
            var oldLr = GetComponent<LineRenderer>();
            if (oldLr != null) oldLr.enabled = false;
        }




        /// <summary>
        /// Reading material gives each renderer its own instance, so the tint affects only this
        /// cell. The root line gets the given alpha; the glow child gets 40% of it clamped to 0..1,
        /// so 0.85 becomes 0.34.
        /// </summary>
        public void ApplyCellColor(Color color, float alpha = 0.85f)
        {
            // Set color in the main HexCell's material
            var lr = GetComponent<LineRenderer>();
            if (lr != null && lr.material != null)
            {
                Color c = color;
                c.a = alpha;
                lr.material.color = c;
            }

            // Set color in the child line renderers
            var lineChild = transform.Find("HexCellGlowLine");   // child, optional glow ring
            if (lineChild)
            {
                var glow = lineChild.GetComponent<LineRenderer>();
                if (glow && glow.material)
                {
                    Color c = color;
                    c.a = Mathf.Clamp01(alpha * 0.4f);
                    // Particle shaders expose their color as _TintColor; other shaders fall back
                    // to the main color.
                    if (glow.material.HasProperty("_TintColor"))
                        glow.material.SetColor("_TintColor", c);
                    else
                        glow.material.color = c;
                }
            }
        }


        /// <summary>
        /// Also replaces the child's sorting order; the default 0 is below the 100 set when the
        /// line is created.
        /// </summary>
        public void ChangeBorderColor(Color borderColor, int sortedOrder = 0)
        {
            var border = transform.Find("HexCellGlowLine");
            if (!border) return;

            // check LineRenderer
            var lr = border.GetComponent<LineRenderer>();
            if (lr && lr.material)
            {
                // A per-renderer instance, so other cells keep their outline colors.
                var mat = lr.material;
                if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", borderColor); // from shader Particles/Additive
                else mat.color = borderColor;
                lr.sortingOrder = sortedOrder;
            }

        }

        public Vector3 getCubeCoordinates()
        {
            // Computed on each call from the offset coordinates and the orientation.
            return HexMetrics.OffsetToCube(OffsetCoordinates, orientation);
        }

        public Vector3 getWorldCoordCenter()
        {
            // The object's position is taken as the cell center.
            return transform.position;
        }

        public override string ToString()
        {
            return OffsetCoordinates.ToString();
        }

        // --- FOG OF WAR IMPLEMENTATION ---

        static Material getFogMaterial()
        {
            // Unity's bool conversion treats a destroyed material as missing, so it is recreated
            // then.
            if (fogMaterial) return fogMaterial;

            var shader = Shader.Find("Custom/FogOfWarShader");

            // A failed lookup is not cached, so every later call searches and logs again.
            if (shader == null)
            {
                Debug.LogError("Custom/FogOfWarShader not found in build!");
                return null;
            }
            if (shader != null && !shader.isSupported)
            {
                Debug.LogError("Custom/FogOfWarShader found but not supported on this platform!");
                return null;
            }

            fogMaterial = new Material(shader);

            // Set RenderQueue always!
            fogMaterial.renderQueue = 3002;

            // Set a default color (adjust property as needed)
            Color fogColor = new Color(0f, 0f, 0f, 0.5f);
            // Half-transparent black goes to _DarkenColor if present, else to _Color.
            if (fogMaterial.HasProperty("_DarkenColor"))
                fogMaterial.SetColor("_DarkenColor", fogColor);
            else if (fogMaterial.HasProperty("_Color"))
                fogMaterial.SetColor("_Color", fogColor);
            else
                Debug.LogWarning("Fog material has no _DarkenColor or _Color property.");

            Debug.Log("Fog material created with shader: " + fogMaterial.shader.name);
            return fogMaterial;
        }

        /// <summary>
        /// Falls back to Sprites/Default when the custom shader is missing; the queue 3000 set here
        /// is overwritten to 3003 by EnsureHighlightObject.
        /// </summary>
        static Material getHighlightMaterial()
        {
            if (highlightMaterial == null)
            {
                // FIRST: Try our procedural shader
                Shader hlShader = Shader.Find("Custom/CellHighlight");
                if (!hlShader)
                {
                    Debug.LogWarning("Custom/CellHighlight not found. Using Sprites/Default for highlight.");
                    hlShader = Shader.Find("Sprites/Default");
                }
                highlightMaterial = new Material(hlShader);
                highlightMaterial.SetColor("_Color", new Color(0.7f, 0f, 0f, 0.1f));
                highlightMaterial.renderQueue = 3000;
            }
            return highlightMaterial;
        }


        /// <summary>
        /// Material for the base renderer when RepairRendering finds none; with alpha 0 it draws
        /// nothing visible.
        /// </summary>
        static Material getDefaultMaterial()
        {
            if (defaultMaterial == null)
            {
                var shader = Shader.Find("Unlit/Transparent");
                if (shader == null)
                {
                    Debug.LogError("Unlit/Transparent shader not found!");
                    return null;
                }

                defaultMaterial = new Material(shader);
                defaultMaterial.color = new Color(1f, 1f, 1f, 0f); // unsichtbar
            }

            return defaultMaterial;
        }

        /// <summary>
        /// Reuses the child by name, or creates it at the cell origin with identity rotation and
        /// unit scale so it covers exactly the cell's mesh.
        /// </summary>
        GameObject EnsureFogObject(Mesh mesh)
        {
            Transform fogT = transform.Find("HexCellFog");
            GameObject go = fogT ? fogT.gameObject : null;

            if (go == null)
            {
                go = new GameObject("HexCellFog");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
            }

            // Always update mesh & material
            var mf = go.GetComponent<MeshFilter>();
            // Mesh and material are reapplied on every call so the fog follows a rebuilt mesh.
            if (mf != null) mf.sharedMesh = mesh;

            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                var mat = getFogMaterial();

                if (mat != null)
                {
                    mr.sharedMaterial = mat;
                }
                else
                {
                    Debug.LogError("Fog material is null. Disabling HexCellFog.");
                    go.SetActive(false);
                }
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            return go;
        }

        // Helper: make sure highlight object/mesh/material exists and is correctly configured
        GameObject EnsureHighlightObject(Mesh mesh)
        {
            Transform highlightT = transform.Find("HexCellHighlight");
            GameObject go = highlightT ? highlightT.gameObject : null;

            if (go == null)
            {
                go = new GameObject("HexCellHighlight");
                go.transform.SetParent(transform, false);
                // Raised 0.01 above the cell so the highlight does not lie in the fog's plane.
                go.transform.localPosition = new Vector3(0f, 0.01f, 0f);
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
            }

            // Always update mesh & material
            var mf = go.GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = mesh;

            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                var mat = getHighlightMaterial();
                if (mat != null)
                {
                    mr.sharedMaterial = mat;
                    // This writes to the shared static material, so every cell's highlight uses
                    // queue 3003.
                    mr.sharedMaterial.renderQueue = 3003;  // Highlight rendered after fog
                }
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // 200 keeps the highlight above the outline's sorting order of 100.
                mr.sortingOrder = 200; // Ensure higher than fog/cell
            }

            return go;
        }


        // Show/hide the fog
        public void SetFog(bool isFogged)
        {
            // Returns before storing the flag, so on a Null device isFogged keeps its old value.
            if (IsHeadless) return;

            this.isFogged = isFogged;

            // Hide base
            var baseMR = GetComponent<MeshRenderer>();
            // The base mesh is never drawn; the cell's surface appears only through the fog and
            // highlight children.
            if (baseMR != null) baseMR.enabled = false;

            // The mesh DrawCell stored; before a first DrawCell this is null and the fog child
            // gets no mesh.
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            Transform fogT = transform.Find("HexCellFog");

            if (isFogged)
            {
                _fogGO = EnsureFogObject(mesh);
                if (_fogGO != null)
                    _fogGO.SetActive(true);
            }
            else
            {
                // Unfogging only deactivates the child and keeps it for reuse.
                if (fogT != null)
                    fogT.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Most recently ensured children; the hide paths look the children up by name instead.
        /// </summary>
        GameObject _fogGO;
        GameObject _highlightGO;

        public void RefreshCell()
        {
            // No lighter path: every part is rebuilt, including mesh and collider.
            DrawCell(); // Rebuild everything for this cell
        }

        /// <summary>
        /// Fills in only what is missing, falling back to a full DrawCell when the MeshFilter has
        /// no mesh.
        /// </summary>
        public void RepairRendering()
        {
            if (IsHeadless) return;
            // Skip if the cell is blocked
            if (passability == CellPassability.Blocked)
            {
                HideBorders();
                return;
            }

            // Ensure MeshFilter mesh is valid
            var mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
            {
                DrawCell();
                return;
            }

            // Ensure MeshRenderer has a material
            var mr = GetComponent<MeshRenderer>();
            if (mr != null && mr.sharedMaterial == null)
            {
                mr.sharedMaterial = getDefaultMaterial();
            }

            // Reset the glow LineRenderer
            _glowLR = null; // <- do NOT destroy the GameObject
            var glowRenderer = EnsureGlowLine();
            glowRenderer.sharedMaterial = GetGlowMaterial();
            // Follows isBorderVisible here, whereas ShowBorders always enables.
            glowRenderer.enabled = isBorderVisible;

            // Update geometry to match corners
            if (isBorderVisible)
            {
                UpdateGlowGeometry(borderWidth);
            }
        }

        /// <summary>
        /// Drops references only; the materials are not destroyed, and renderers already using them
        /// keep them until reassigned.
        /// </summary>
        public static void ClearStaticMaterials()
        {
            fogMaterial = null;
            defaultMaterial = null;
            highlightMaterial = null;
        }

        public override bool Equals(object obj)
        {
            // Two cells at the same offset coordinates count as equal even on different objects,
            // so they collapse to one entry in hash sets and dictionaries.
            return obj is HexCell other && this.OffsetCoordinates.Equals(other.OffsetCoordinates);
        }

        public override int GetHashCode()
        {
            return OffsetCoordinates.GetHashCode();
        }

        public void SetSelectionHighlight(bool isHighlight)
        {
            if (IsHeadless) return;
            // Blocked cells never get a highlight; as in SetFog, the mesh comes from the
            // MeshFilter.
            if (passability == CellPassability.Blocked) return;

            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            Transform highlightT = transform.Find("HexCellHighlight");

            if (isHighlight)
            {
                _highlightGO = EnsureHighlightObject(mesh);
                if (_highlightGO != null)
                    _highlightGO.SetActive(true);
            }
            else
            {
                if (highlightT != null)
                    highlightT.gameObject.SetActive(false);
            }
        }




        // --- Border Management ---
        LineRenderer EnsureGlowLine()
        {
            // Once cached, later calls skip all setup below, which is why RepairRendering clears
            // the cache to force it again.
            if (_glowLR != null)
                return _glowLR;

            // Create child container if missing
            Transform t = transform.Find("HexCellGlowLine");
            // Reuses an existing child by name or creates one; SetParent runs in both cases.
            GameObject go = t ? t.gameObject : new GameObject("HexCellGlowLine");
            go.transform.SetParent(transform, false);

            // LineRenderer on container
            var lr = go.GetComponent<LineRenderer>();
            _glowLR = lr != null ? lr : go.AddComponent<LineRenderer>();

            // --- Hard-disable expensive lighting & shadows on this tiny renderer ---
            _glowLR.numCornerVertices = 8;
            _glowLR.numCapVertices = 8;
            _glowLR.alignment = LineAlignment.View;   // draw along camera view (fast, smooth)
            _glowLR.useWorldSpace = false;
            _glowLR.textureMode = LineTextureMode.Stretch;

            _glowLR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;  // <- prevents light probe work
            _glowLR.receiveShadows = false;

            _glowLR.generateLightingData = false;  // avoids auto-generating lightmap data

            // Render on top of tiles/terrain
            _glowLR.sortingOrder = 100;

            // Material serves as the glow shader/quad
            _glowLR.sharedMaterial = GetGlowMaterial();

            // Starts disabled; ShowBorders, DrawBorders and RepairRendering decide when it shows.
            _glowLR.enabled = false; // keep off until we draw it
            return _glowLR;
        }

        /// <summary>
        /// Tries shaders in order, ending with Sprites/Default; the first material built is cached
        /// for all cells.
        /// </summary>
        static Material GetGlowMaterial()
        {
            if (_glowMat != null) return _glowMat;

            // Try additive aura first
            Shader sh = Shader.Find("Legacy Shaders/Particles/Additive");
            if (sh == null) sh = Shader.Find("Particles/Additive");
            if (sh == null) sh = Shader.Find("Sprites/Default"); // fallback

            _glowMat = new Material(sh);

            // Hot orange glow surrounding the cell
            Color hotOrange = new Color(1f, 0.35f, 0.1f, 0.5f);
            if (_glowMat.HasProperty("_TintColor")) _glowMat.SetColor("_TintColor", hotOrange);
            else _glowMat.color = hotOrange;

            // Make it a soft additive 
            if (_glowMat.HasProperty("_SrcBlend"))
            {
                _glowMat.SetInt("_SrcBlend", 5);
                _glowMat.SetInt("_DstBlend", 10);
            }
            if (_glowMat.HasProperty("_ZWrite")) _glowMat.SetInt("_ZWrite", 0);
            _glowMat.DisableKeyword("_ALPHATEST_ON");
            _glowMat.EnableKeyword("_ALPHABLEND_ON");

            // Draw after terrain/tiles
            _glowMat.renderQueue = 3001;
            return _glowMat;
        }

        /// <summary>
        /// Creates the line if needed but never enables it; the parameter shadows the field of the
        /// same name.
        /// </summary>
        void UpdateGlowGeometry(float borderWidth)
        {
            if (IsHeadless) return;
            var lr = EnsureGlowLine();

            // read the (possibly sloped) corners and make a closed loop
            var pts = GetCorners();
            lr.positionCount = pts.Length + 1;
            for (int i = 0; i < pts.Length; i++) lr.SetPosition(i, pts[i]);
            lr.SetPosition(pts.Length, pts[0]);

            // width (world units). Make it a touch thicker than the old line.
            float width = Mathf.Max(0.06f, borderWidth * 1.2f);
            lr.startWidth = width;
            lr.endWidth = width;

            var curve = new AnimationCurve();
            curve.AddKey(0f, width);
            curve.AddKey(1f, width);
            lr.widthCurve = curve;
        }

        public bool isOK()
        {
            // True for every passability except Blocked.
            if (this.passability == CellPassability.Blocked) return false;
            return true;
        }

        // --- passability & manual spawn ---
        [SerializeField] public PassabilityOrigin passabilityOrigin = PassabilityOrigin.Auto;

        /// <summary>
        /// Always redraws, even when the value is unchanged, and marks the cell Manual so later
        /// automatic decisions skip it.
        /// </summary>
        public void SetManualPassability(CellPassability desired)
        {
            passabilityOrigin = PassabilityOrigin.Manual;
            passability = desired;
            // Blocked cells get their outline hidden; any other value shows it on the redraw.
            isBorderVisible = desired != CellPassability.Blocked;
            DrawCell();
        }

        // Auto-driven setter (used by your map rules / station logic)
        public void SetAutoPassability(CellPassability desired)
        {
            // Sets the origin to Auto even when the value is unchanged, which hands a Manual cell
            // back to automatic control; it redraws only on change.
            passabilityOrigin = PassabilityOrigin.Auto;
            if (passability != desired)
            {
                passability = desired;
                isBorderVisible = desired != CellPassability.Blocked;
                DrawCell();
            }
        }

        // make sure auto-driven polish does NOT override a Manual cell
        public void ApplyAutoPassabilityDecision(CellPassability autoPass)
        {
            // Acts only on Auto cells and only when the value differs, leaving Manual cells and
            // their visuals untouched.
            if (passabilityOrigin == PassabilityOrigin.Auto && passability != autoPass)
            {
                passability = autoPass;
                isBorderVisible = autoPass != CellPassability.Blocked;
                DrawCell();
            }
        }

    }
}
