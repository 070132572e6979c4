/*
 * Renders a chess board, its pieces, move highlights and particle effects in a Unity scene, and
 * drives the camera that looks at them. SetBoard builds the table, either a textured pair of quads
 * or 64 tiles plus a frame mesh, and SetPosition then spawns one piece object per occupied square
 * into the pieces array, which Animate and Pick keep in step with the game. ShowMarks lays tinted
 * quads over squares and ClearMarks removes them. LateUpdate refits the camera distance whenever
 * the aspect ratio changes, and it eases the yaw each frame. SetBoard must run before the first
 * LateUpdate, because that method rotates the frame.
 */
using System.Collections;
using System.Collections.Generic;
using Sah.Core;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class BoardView : MonoBehaviour
{
    private const float PlayPitch = 65f, FrameSize = 13.4f;
    private static readonly string[] MeshNames = { null, "Pawn", "Knight", "Bishop", "Rook", "Queen", "King" };
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor"), BaseMapSt = Shader.PropertyToID("_BaseMap_ST");
    private static readonly Color WhiteGlow = new Color(0.25f, 0.65f, 1f), BlackGlow = new Color(1f, 0.3f, 0.08f);
    private static readonly string[] Boards = { null, "Dragon", "Sapphire", "Crystal", "Lion" };
    /// <summary>
    /// Priority of each board style as used by Better; a higher value wins.
    /// </summary>
    private static readonly int[] Rank = { 0, 4, 2, 1, 3 };
    /// <summary>
    /// Indexed by square 0..63, with null for empty squares; it must mirror the board that was last
    /// passed to SetPosition, as updated by Animate.
    /// </summary>
    private readonly Transform[] pieces = new Transform[64];
    private readonly List<GameObject> marks = new List<GameObject>();
    private GameObject model;
    private Material square, dot, ring;
    private ParticleSystem sparks;
    private Camera cam;
    private Transform table, frame;
    /// <summary>
    /// distance is the camera distance, which FitBoard overwrites. fittedAspect is the aspect ratio
    /// that distance was fitted for, and 0 forces a refit.
    /// </summary>
    private float yaw, targetYaw, frameYaw, distance = 16f, fittedAspect;
    private int shown;
    private bool largeFrame;
    public bool Orbit;
    public Camera Camera => cam;
    /// <summary>
    /// Square s maps to file s &amp; 7 on x and rank s &gt;&gt; 3 on z, centred on the origin, so
    /// square 0 lies at (-3.5, 0, -3.5).
    /// </summary>
    public static Vector3 Center(int s) => new Vector3((s & 7) - 3.5f, 0f, (s >> 3) - 3.5f);

    void Awake()
    {
        cam = Camera.main;
        model = Resources.Load<GameObject>("Pieces");
        square = Mark(MarkTexture((x, y) => Mathf.Clamp01((0.94f - Mathf.Max(Mathf.Abs(x), Mathf.Abs(y))) * 14f) *
            (0.3f + 0.7f * Mathf.Pow(Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)), 5f))));
        dot = Mark(MarkTexture((x, y) => Mathf.Clamp01((0.34f - new Vector2(x, y).magnitude) * 12f)));
        ring = Mark(MarkTexture((x, y) => Mathf.Clamp01((0.09f - Mathf.Abs(new Vector2(x, y).magnitude - 0.82f)) * 16f)));
        CreateSparks();
        CreateDust();
    }

    /// <summary>
    /// Out-of-range board ids fall back to 0, the style with a null name that Icon shows as
    /// "Classic".
    /// </summary>
    static int Known(int board) => board < 0 || board >= Boards.Length ? 0 : board;

    /// <summary>
    /// Returns whichever known board has the higher Rank, and a on a tie; for example Better(1, 2)
    /// compares Rank 4 with Rank 2 and returns 1.
    /// </summary>
    public static int Better(int a, int b) => Rank[Known(b)] > Rank[Known(a)] ? Known(b) : Known(a);
    public static Texture2D Icon(int board) => Resources.Load<Texture2D>("Boards/" + (Boards[Known(board)] ?? "Classic") + "Icon");

    public void SetBoard(int board)
    {
        // Rebuilding is skipped only when a table already exists for the same board.
        if (table && board == shown) return;
        shown = board;
        if (table) Destroy(table.gameObject);
        table = new GameObject("Table").transform;
        table.SetParent(transform, false);
        // The fit depends on the frame size, so the camera is refitted on the next LateUpdate.
        fittedAspect = 0f;
        string style = Boards[board];
        largeFrame = style != null;
        // Styled boards are two flat quads, with the frame raised slightly above the tiles so the
        // two do not z-fight.
        if (largeFrame) { Flat(style + "Tiles", 8f, 0f); frame = Flat(style + "Frame", FrameSize, 0.003f); return; }
        for (int s = 0; s < 64; s++)
        {
            // The sum of file and rank is odd for light squares, so square 0 is dark.
            bool light = ((s & 7) + (s >> 3)) % 2 == 1;
            Transform tile = Spawn("Tile", light ? "TileLight" : "TileDark", null, null);
            tile.SetParent(table, false);
            tile.position = Center(s);
            var block = new MaterialPropertyBlock();
            // The generator is seeded by square, so each tile gets the same texture offset every
            // time the board is rebuilt, with tiling 0.28 and offsets between 0.15 and 0.85.
            var rng = new System.Random(s * 7919);
            block.SetVector(BaseMapSt, new Vector4(0.28f, 0.28f, 0.15f + 0.7f * (float)rng.NextDouble(), 0.15f + 0.7f * (float)rng.NextDouble()));
            tile.GetComponent<Renderer>().SetPropertyBlock(block);
        }
        frame = Spawn("Frame", "FrameBody", "FrameTrim", "FrameGlow");
        frame.SetParent(table, false);
    }

    Transform Flat(string material, float size, float height)
    {
        Transform parent = new GameObject(material).transform;
        parent.SetParent(table, false);
        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // Without its collider, the board does not block Pick's physics raycast, which must hit
        // only piece colliders.
        Destroy(quad.GetComponent<Collider>());
        quad.transform.SetParent(parent, false);
        quad.transform.localPosition = Vector3.up * height;
        // A 90° turn about x lays the quad flat with its face up.
        quad.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        quad.transform.localScale = Vector3.one * size;
        Renderer renderer = quad.GetComponent<Renderer>();
        renderer.sharedMaterial = Resources.Load<Material>("Materials/" + material);
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        return parent;
    }

    Transform Spawn(string mesh, string body, string trim, string glow)
    {
        Transform source = model.transform.Find(mesh);
        var holder = new GameObject(mesh);
        holder.transform.SetParent(transform, false);
        holder.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
        Material[] old = source.GetComponent<MeshRenderer>().sharedMaterials, next = new Material[old.Length];
        for (int i = 0; i < next.Length; i++)
        {
            // Each sub-material of the source mesh is replaced by matching on its name prefix, and
            // a null trim or glow falls back to the body material, as tiles pass.
            string key = old[i].name.StartsWith("Trim") ? trim : old[i].name.StartsWith("Glow") ? glow : body;
            next[i] = Resources.Load<Material>("Materials/" + (key ?? body));
        }
        holder.AddComponent<MeshRenderer>().sharedMaterials = next;
        return holder.transform;
    }

    Transform SpawnPiece(int piece, int s)
    {
        // A positive piece is white and a negative one is black; the absolute value indexes
        // MeshNames.
        string color = piece > 0 ? "White" : "Black";
        Transform t = Spawn(MeshNames[Mathf.Abs(piece)], color + "Body", color + "Trim", color + "Glow");
        t.position = Center(s);
        float heading = Mathf.Abs(piece) == 2 ? 50 : 0;
        // White pieces face 180° around; the knight mesh gets an extra 50° turn.
        t.rotation = Quaternion.Euler(0f, (piece > 0 ? 180 : 0) + heading, 0f);
        Bounds b = t.GetComponent<MeshFilter>().sharedMesh.bounds;
        CapsuleCollider pickBox = t.gameObject.AddComponent<CapsuleCollider>();
        pickBox.radius = 0.27f;
        pickBox.height = b.size.y;
        // The capsule spans from the base to the top of the mesh bounds, and ScreenPoint reads its
        // height.
        pickBox.center = new Vector3(0f, b.size.y / 2f, 0f);
        return t;
    }

    public void SetPosition(Board board)
    {
        for (int s = 0; s < 64; s++)
        {
            // Every old piece object is destroyed, and a new one is spawned for each non-zero
            // square.
            if (pieces[s]) Destroy(pieces[s].gameObject);
            pieces[s] = board.Squares[s] == 0 ? null : SpawnPiece(board.Squares[s], s);
        }
        ClearMarks();
    }

    public IEnumerator Animate(Board before, Move m)
    {
        ClearMarks();
        // captured is a square index, or negative when nothing is taken, and it may differ from
        // m.To.
        int piece = before.Squares[m.From], captured = before.CapturedSquare(m);
        bool longJump = Mathf.Abs(piece) == 2;
        Transform mover = pieces[m.From];
        pieces[m.From] = null;
        if (before.IsCastling(m))
        {
            bool kingSide = m.To > m.From;
            // For king e1 (4) to g1 (6) the rook moves 7 to 5; for a move to c1 (2) it moves 0 to
            // 3.
            int from = kingSide ? m.To + 1 : m.To - 2, to = kingSide ? m.To - 1 : m.To + 1;
            pieces[to] = pieces[from];
            pieces[from] = null;
            // The rook glide runs alongside the king's glide rather than being awaited.
            StartCoroutine(Glide(pieces[to], Center(to), 0.45f, 0.9f));
        }
        // Knights and captures arc high so they clear other pieces, and quiet moves barely lift.
        yield return Glide(mover, Center(m.To), 0.34f, longJump || captured >= 0 ? 0.9f : 0.12f);
        if (captured >= 0)
        {
            Burst(Center(captured), piece > 0 ? WhiteGlow : BlackGlow, 70);
            // The captured piece is removed before the mover is stored at m.To, so a capture on
            // m.To does not lose the mover.
            Destroy(pieces[captured].gameObject);
            pieces[captured] = null;
            Sfx.Capture();
        }
        else Sfx.Move();
        pieces[m.To] = mover;
        if (m.Promotion != 0)
        {
            Destroy(mover.gameObject);
            // The promoted piece takes the mover's colour from the sign of the original piece.
            pieces[m.To] = SpawnPiece(piece > 0 ? m.Promotion : -m.Promotion, m.To);
            Burst(Center(m.To), piece > 0 ? WhiteGlow : BlackGlow, 120);
        }
    }

    static IEnumerator Glide(Transform t, Vector3 to, float duration, float lift)
    {
        Vector3 from = t.position;
        for (float k = 0f; k < 1f; k += Time.deltaTime / duration)
        {
            // The easing is smoothstep on k; the lift 4·lift·e·(1−e) is zero at both ends and
            // equals lift at e = 0.5.
            float e = k * k * (3f - 2f * k);
            t.position = Vector3.Lerp(from, to, e) + Vector3.up * (4f * lift * e * (1f - e));
            yield return null;
        }
        // The loop stops once k reaches 1, so the final position is snapped exactly.
        t.position = to;
    }

    public void ShowMarks(Move? last, int selected, List<Move> targets, Board board)
    {
        ClearMarks();
        if (last != null)
        {
            AddMark(last.Value.From, square, new Color(1f, 0.72f, 0.25f, 0.35f));
            AddMark(last.Value.To, square, new Color(1f, 0.72f, 0.25f, 0.55f));
        }
        // Colour channels above 1 give an HDR tint for the king in check.
        if (board.InCheck(board.WhiteToMove)) AddMark(board.KingSquare(board.WhiteToMove), square, new Color(2.2f, 0.12f, 0.08f, 0.9f));
        if (selected < 0) return;
        AddMark(selected, square, new Color(0.3f, 1.3f, 1.6f, 0.8f));
        var seen = new HashSet<int>();
        // The seen set draws each destination once, even when several moves such as promotions
        // share it.
        foreach (Move t in targets)
            if (t.From == selected && seen.Add(t.To))
            {
                // Captures get a ring and quiet moves a dot.
                bool capture = board.CapturedSquare(t) >= 0;
                AddMark(t.To, capture ? ring : dot, capture ? new Color(2f, 0.35f, 0.2f, 0.95f) : new Color(0.3f, 1.3f, 1.6f, 0.85f));
            }
    }

    void AddMark(int s, Material material, Color color)
    {
        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Destroy(quad.GetComponent<Collider>());
        quad.transform.SetParent(transform, false);
        // Each added mark sits 0.0004 higher than the one before to avoid z-fighting on shared
        // squares; the third mark sits at 0.0068.
        quad.transform.position = Center(s) + Vector3.up * (0.006f + marks.Count * 0.0004f);
        quad.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        quad.transform.localScale = Vector3.one * 0.97f;
        MeshRenderer r = quad.GetComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        // A property block tints this quad without altering the material shared by all marks of
        // the same shape.
        var block = new MaterialPropertyBlock();
        block.SetColor(BaseColor, color);
        r.SetPropertyBlock(block);
        marks.Add(quad);
    }

    void ClearMarks()
    {
        foreach (GameObject m in marks) Destroy(m);
        marks.Clear();
    }

    /// <summary>
    /// Each call copies the base Mark material and assigns its own texture.
    /// </summary>
    static Material Mark(Texture2D texture) => new(Resources.Load<Material>("Materials/Mark")) { mainTexture = texture };

    static Texture2D MarkTexture(System.Func<float, float, float> alpha)
    {
        var mark = new Texture2D(128, 128, TextureFormat.RGBAHalf, true) { wrapMode = TextureWrapMode.Clamp, anisoLevel = 8 };
        var pixels = new Color[128 * 128];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha((i % 128 + 0.5f) / 128f * 2f - 1f, (i / 128 + 0.5f) / 128f * 2f - 1f)));
        mark.SetPixels(pixels);
        mark.Apply();
        return mark;
    }

    public int Pick(Vector2 screen)
    {
        Ray ray = cam.ScreenPointToRay(screen);
        // A hit can only be a piece collider, and the square is taken from that piece's position.
        if (Physics.Raycast(ray, out RaycastHit hit, 100f)) return ToSquare(hit.transform.position);
        // Otherwise the ray is intersected with the board plane y = 0, and -1 is returned when the
        // ray misses it.
        if (!new Plane(Vector3.up, 0f).Raycast(ray, out float d)) return -1;
        return ToSquare(ray.GetPoint(d));
    }

    public Vector2 ScreenPoint(int s)
    {
        // Targets a point at 85% of the piece's height, or the square's surface when the square is
        // empty.
        float height = pieces[s] ? pieces[s].GetComponent<CapsuleCollider>().height * 0.85f : 0f;
        return cam.WorldToScreenPoint(Center(s) + Vector3.up * height);
    }

    static int ToSquare(Vector3 p)
    {
        // This is the inverse of Center: x = -3.5 gives floor(0.5) = 0, and points outside the 8×8
        // area return -1.
        int x = Mathf.FloorToInt(p.x + 4f), z = Mathf.FloorToInt(p.z + 4f);
        return x >= 0 && x <= 7 && z >= 0 && z <= 7 ? z * 8 + x : -1;
    }

    public void LookFrom(bool white, bool instant = false) { targetYaw = white ? 0f : 180f; if (instant) yaw = targetYaw; }

    void LateUpdate()
    {
        if (!Mathf.Approximately(cam.aspect, fittedAspect)) FitBoard();
        // Orbit spins the camera at 6° per second. Otherwise yaw closes the fraction 1 − e^(−5·dt)
        // of the gap each frame, so the easing speed does not depend on frame rate.
        yaw = Orbit ? Mathf.Repeat(yaw + Time.deltaTime * 6f, 360f)
            : Mathf.LerpAngle(yaw, targetYaw, 1f - Mathf.Exp(-5f * Time.deltaTime));
        // The frame snaps to the yaw once it is within 1°, and it stays still while Orbit is on.
        if (!Orbit) frameYaw = Mathf.Abs(Mathf.DeltaAngle(frameYaw, yaw)) < 1f ? yaw
            : Mathf.LerpAngle(frameYaw, targetYaw, 1f - Mathf.Exp(-5f * Time.deltaTime));
        frame.rotation = Quaternion.Euler(0f, frameYaw, 0f);
        Place(yaw, distance, Orbit ? 33f : PlayPitch);
    }

    void Place(float angle, float dist, float pitch)
    {
        Quaternion rotation = Quaternion.Euler(pitch, angle, 0f);
        // The camera sits dist units behind its own forward direction from a point just above the
        // centre, so it always aims at that point.
        cam.transform.SetPositionAndRotation(new Vector3(0f, 0.1f, 0f) - rotation * Vector3.forward * dist, rotation);
    }

    void FitBoard()
    {
        fittedAspect = cam.aspect;
        // Half the depth to keep in view grows with the frame size; the half width is fixed at
        // 4.8.
        float top = Boards[shown] == "Lion" ? 6.4f : largeFrame ? 5.9f : 4.8f;
        float farLift = largeFrame ? 0.3f : 1.1f, marginY = largeFrame ? 0.005f : 0.03f;
        distance = 15f;
        // Starting at 15, the distance grows in 0.25 steps until all four corners fall inside the
        // viewport margins, up to a limit of 100.
        while (distance < 100f)
        {
            Place(0f, distance, PlayPitch);
            bool fits = true;
            for (int c = 0; c < 4; c++)
            {
                // Bits of c pick the corner: bit 0 chooses left or right at ±4.8, and bit 1
                // chooses near (-top) or far (+top), with the far corners raised by farLift.
                Vector3 corner = new Vector3((c & 1) * 9.6f - 4.8f, (c & 2) > 0 ? farLift : 0f, (c & 2) * top - top);
                Vector3 p = cam.WorldToViewportPoint(corner);
                fits &= p.x > 0.02f && p.x < 0.98f && p.y > marginY && p.y < 1f - marginY;
            }
            if (fits) break;
            distance += 0.25f;
        }
        // Fog starts 4 units and ends 32 units beyond the fitted distance.
        RenderSettings.fogStartDistance = distance + 4f;
        RenderSettings.fogEndDistance = distance + 32f;
    }

    ParticleSystem NewParticles(string name)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(transform, false);
        var ps = holder.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared so that it emits nothing until it is configured.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        holder.GetComponent<ParticleSystemRenderer>().sharedMaterial = new(Resources.Load<Material>("Materials/Mark"))
            { mainTexture = MarkTexture((x, y) => Mathf.Pow(Mathf.Clamp01(1f - new Vector2(x, y).magnitude), 2f)) };
        var main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var fade = ps.sizeOverLifetime;
        fade.enabled = true;
        // Particles shrink from full size to zero over their lifetime.
        fade.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));
        return ps;
    }

    void CreateSparks()
    {
        sparks = NewParticles("Sparks");
        var main = sparks.main;
        main.gravityModifier = 0.9f;
        var emission = sparks.emission;
        // With emission off, sparks appear only through the explicit Emit calls in Burst.
        emission.enabled = false;
        sparks.Play();
    }

    void Burst(Vector3 at, Color color, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Folding y upward and scaling it by 1.4 throws the sparks up and away from the board.
            Vector3 dir = Random.onUnitSphere;  dir.y = Mathf.Abs(dir.y) * 1.4f;
            sparks.Emit(new ParticleSystem.EmitParams
            {
                position = at + Vector3.up * 0.35f + dir * 0.15f,
                velocity = dir * Random.Range(1.2f, 4.5f),
                startColor = Color.Lerp(color, Color.white, Random.value * 0.4f),
                startSize = Random.Range(0.06f, 0.2f),
                startLifetime = Random.Range(0.4f, 1.1f)
            }, 1);
        }
    }

    void CreateDust()
    {
        ParticleSystem ps = NewParticles("Dust");
        var main = ps.main;
        main.startLifetime = 14f;
        main.startSpeed = 0.12f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.06f);
        main.startColor = new Color(0.6f, 0.75f, 1f, 0.5f);
        main.prewarm = true;
        var emission = ps.emission;
        // At 9 particles per second with a 14-second lifetime, about 126 motes are alive at once,
        // and prewarm fills that amount at start.
        emission.rateOverTime = 9f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // The box covers 18×18 units, from height 0 to 5.
        shape.position = new Vector3(0f, 2.5f, 0f);
        shape.scale = new Vector3(18f, 5f, 18f);
        ps.Play();
    }
}
