/*
 * Cuts a rectangular well into the Caravan ship model and switches it between covered and open.
 * Create splits each LOD's Static deck mesh into an outside mesh and a cover mesh by clipping
 * selected triangles against the opening rectangle. It refits the Rigging mesh by shifting the
 * fuel crate and dropping two barrels, replaces two flat deck colliders with strips and cover
 * slabs, and builds timber walls, a floor and an escape ladder. Mesh swaps and source-collider
 * disabling are queued and applied only after every check has passed, and generated meshes are
 * cached statically per LOD until ReleaseCache. SetOpen records a request, while Update and
 * ApplyState keep covers, colliders and the ladder in step with the opened flag and hold a close
 * back while a player stands in the opening.
 */
using System;
using System.Collections.Generic;
using Airships.Core;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships;

// Walkable floor opening in the native Caravan model. The deck render mesh is split into an
// outside part and a cover, the original deck proxies are replaced by outside strips and cover
// slabs, the barrel colliders are disabled, and crew below deck keep the hatch open.
sealed class AirshipAnimalWellGeometry : MonoBehaviour
{
    /// <summary>
    /// Working vertex for clipping. Original holds the vertex's index in the source part, or -1 for
    /// a vertex made by clipping or by Box, so MeshData can reuse source vertices instead of
    /// duplicating them.
    /// </summary>
    struct Vertex
    {
        internal Vector3 P, N; internal Vector2 UV; internal int Slot, Original;
        /// <summary>
        /// Interpolates position, normal and UV at parameter t. A t within a millionth of either
        /// end returns that endpoint unchanged, keeping its Original index so it is reused rather
        /// than appended. Otherwise the result takes a's Slot and is marked new.
        /// </summary>
        internal static Vertex Lerp(Vertex a, Vertex b, float t)
        {
            if (t <= 0.000001f) return a;
            if (t >= 0.999999f) return b;
            return new() { P = Vector3.LerpUnclamped(a.P, b.P, t), N = Vector3.LerpUnclamped(a.N, b.N, t).normalized,
                UV = Vector2.LerpUnclamped(a.UV, b.UV, t), Slot = a.Slot, Original = -1 };
        }
    }

    /// <summary>
    /// Vertex list plus one triangle index list per material slot, sixteen in all, matching the
    /// sixteen-material palette Create requires; Build turns this into one submesh per slot.
    /// </summary>
    sealed class MeshData
    {
        readonly List<Vertex> vertices = new();
        readonly List<int>[] slots = new List<int>[16];
        /// <summary>
        /// Count of leading vertices copied from a source part. Indices below it coincide with the
        /// source layout, so triangles from the original index buffer can be added unchanged.
        /// </summary>
        private readonly int sourceVertexCount;
        internal int TriangleCount { get; private set; }
        internal MeshData() { for (int i = 0; i < 16; i++) slots[i] = new(); }
        /// <summary>
        /// Copies every source vertex in order so list index equals source index. Positions, when
        /// given, replace the part's coordinates index for index, as PrepareRigging does with its
        /// shifted crate.
        /// </summary>
        internal MeshData(ModelPart part, Vector3[] positions) : this()
        {
            sourceVertexCount = part.Vertices.Length;
            for (int i = 0; i < part.Vertices.Length; i++)
            {
                ModelVertex v = part.Vertices[i];
                vertices.Add(new() { P = positions == null ? new(v.X, v.Y, v.Z) : positions[i], N = new(v.NX, v.NY, v.NZ),
                    UV = new(v.U, v.V), Slot = v.Slot, Original = i });
            }
        }
        internal Vertex VertexAt(int index) { return vertices[index]; }
        /// <summary>
        /// Appends indices that must already refer to stored vertices; slot must be 0 to 15.
        /// </summary>
        internal void Triangle(int a, int b, int c, int slot) { slots[slot].Add(a); slots[slot].Add(b); slots[slot].Add(c); TriangleCount++; }
        /// <summary>
        /// Returns the source index for a vertex that came from the source part, and appends any
        /// other vertex. For example, a triangle clipped across one edge reuses its two source
        /// corners and appends its two interpolated points.
        /// </summary>
        int Add(Vertex v)
        {
            if (v.Original >= 0 && v.Original < sourceVertexCount) return v.Original;
            v.Original = -1;
            vertices.Add(v);
            return vertices.Count - 1;
        }
        /// <summary>
        /// Fan-triangulates a convex polygon from its first vertex and ignores polygons under three
        /// vertices. A fan triangle whose squared cross product is below 1e-12 is skipped, so
        /// slivers left by clipping exactly on a boundary never reach the mesh. Every triangle
        /// takes the first vertex's slot.
        /// </summary>
        internal void Polygon(List<Vertex> polygon)
        {
            if (polygon.Count < 3) return;
            for (int i = 1; i < polygon.Count - 1; i++)
            {
                Vertex a = polygon[0], b = polygon[i], c = polygon[i + 1];
                if (!(Vector3.Cross(b.P - a.P, c.P - a.P).sqrMagnitude < 0.000000000001f)) Triangle(Add(a), Add(b), Add(c), a.Slot);
            }
        }
        /// <summary>
        /// Emits an axis-aligned box as six quads with normals along each face direction. u and v
        /// are in-face axes per face, and the half extents along them set the corners. UVs are half
        /// the local offsets, so texture scale follows box size.
        /// </summary>
        internal void Box(Vector3 center, Vector3 size, int slot)
        {
            Vector3 e = size * 0.5f;
            Vector3[] faces = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back },
                u = { Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left },
                v = { Vector3.up, Vector3.up, Vector3.back, Vector3.forward, Vector3.up, Vector3.up };
            for (int f = 0; f < 6; f++)
            {
                float hu = Mathf.Abs(Vector3.Dot(e,u[f])), hv = Mathf.Abs(Vector3.Dot(e,v[f]));
                Vector3 face = center + Vector3.Scale(e, faces[f]);
                List<Vertex> q = new(); foreach (Vector2 p in new Vector2[] {new(-1,-1),new(1,-1),new(1,1),new(-1,1)})
                    q.Add(new() { P = face + u[f]*(p.x*hu) + v[f]*(p.y*hv), N = faces[f], UV = new(p.x*hu*0.5f,p.y*hv*0.5f), Slot = slot, Original = -1 });
                Polygon(q);
            }
        }
        /// <summary>
        /// Switches to 32-bit indices above 65535 vertices, writes opaque white vertex colors, and
        /// sets all sixteen submeshes even when empty. UploadMeshData(!readable) drops the CPU copy
        /// unless a readable mesh was requested.
        /// </summary>
        internal Mesh Build(string name, bool readable)
        {
            Mesh m = new() { name = name }; if (vertices.Count > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            Vector3[] p = new Vector3[vertices.Count], n = new Vector3[p.Length]; Vector2[] uv = new Vector2[p.Length]; Color32[] c = new Color32[p.Length];
            for (int i = 0; i < p.Length; i++) { p[i] = vertices[i].P; n[i] = vertices[i].N; uv[i] = vertices[i].UV; c[i] = new(255,255,255,255); }
            m.vertices = p; m.normals = n; m.uv = uv; m.colors32 = c; m.subMeshCount = 16;
            for (int s = 0; s < 16; s++) m.SetTriangles(slots[s], s, false);
            m.RecalculateBounds(); m.RecalculateTangents(); m.UploadMeshData(!readable); return m;
        }
    }

    /// <summary>
    /// The opening in model space spans x -2.9 to 2.9 and z -0.5 to 7.5, a 5.8 by 8.0 area centered
    /// at z 3.5. Its floor sits 1.2 below the deck plane at y 0. Clip, the colliders, the timber
    /// and the crew test all derive from these values.
    /// </summary>
    internal const float FloorY = -1.20f;
    internal const float MinX = -2.9f, MaxX = 2.9f, MinZ = -0.5f, MaxZ = 7.5f, DeckY = 0f;

    /// <summary>
    /// Final arrays read by ApplyState. Create fills them from the working lists once setup
    /// completes.
    /// </summary>
    [SerializeField] private GameObject[] covers = new GameObject[0];
    [SerializeField] private Collider[] outsideSolids = new Collider[0];
    [SerializeField] private Collider[] coverSolids = new Collider[0];
    [SerializeField] private Transform modelRoot, shipRoot;
    [SerializeField] private GameObject escapeRoot;
    [SerializeField] private Collider escapeUse;
    /// <summary>
    /// requestedOpen is the last value passed to SetOpen. opened is the state actually shown, and
    /// it can lag behind a close request while crew are inside.
    /// </summary>
    [SerializeField] private bool requestedOpen, opened;
    /// <summary>
    /// Mesh swaps queued in parallel lists, same index in each. They are applied at the end of
    /// Create after every validation has passed.
    /// </summary>
    private readonly List<MeshFilter> pendingFilters = new();
    private readonly List<Mesh> pendingMeshes = new();
    /// <summary>
    /// Original colliders that ApplyState forces off on every call.
    /// </summary>
    private readonly List<Collider> replacedDecks = new(), removedBarrels = new();
    /// <summary>
    /// New box colliders sorted by AddPhysics. Permanent ones are enabled whenever the ship is
    /// live; covered ones are enabled only while the well is also closed.
    /// </summary>
    private readonly List<Collider> permanent = new(), covered = new();
    private readonly List<GameObject> coverObjects = new();
    private PrototypeVisualResources resources;
    private ZNetView network;
    private Material[] materials;
    /// <summary>
    /// Half-open triangle index ranges, start inclusive and end exclusive, in the LOD0 Static part.
    /// Triangles in these ranges are clipped against the opening. The eleven ranges of 300 each
    /// total the 3300 that PrepareDeck checks for.
    /// </summary>
    private static readonly int[,] HighDeck = { {32472,32772}, {33360,33660}, {34268,34568}, {35168,35468}, {36080,36380},
        {37012,37312}, {37924,38224}, {38832,39132}, {39732,40032}, {40640,40940}, {41540,41840} };
    /// <summary>
    /// The same for LOD1. These eleven ranges add up to the 726 triangles PrepareDeck expects.
    /// </summary>
    private static readonly int[,] LowDeck = { {8582,8648}, {8782,8850}, {8990,9058},{9198,9260},{9400,9468},{9620,9682},
        {9826,9894},{10038,10102},{10238,10306},{10438,10504},{10646,10712} };
    /// <summary>
    /// Static caches shared by every instance, index 0 for LOD0 and 1 for LOD1. They are built once
    /// and destroyed only by ReleaseCache.
    /// </summary>
    private static readonly (Mesh, Mesh)[] decks = new (Mesh, Mesh)[2];
    private static readonly Mesh[] rigging = new Mesh[2];

    internal bool Open => opened;
    /// <summary>
    /// True when a close has been requested but opened is still true because a player overlaps the
    /// opening.
    /// </summary>
    internal bool CloseBlockedByCrew { get { return !requestedOpen && opened && CrewInOpening(); } }
    /// <summary>
    /// The well volume in model space, centered halfway between floor and deck and sized 5.8 by 1.2
    /// by 8.0.
    /// </summary>
    internal Bounds LocalOpening => new(new Vector3(0f, (FloorY + DeckY) * 0.5f, 3.5f), new Vector3(MaxX-MinX, DeckY-FloorY, MaxZ-MinZ));

    /// <summary>
    /// A second call on the same model returns the existing component. Order matters: both deck
    /// proxies must yield their six strips and two cover slabs before PrepareWell checks those
    /// counts, and PrepareWell adds its own wall colliders only after that check.
    /// </summary>
    internal static AirshipAnimalWellGeometry Create(Transform model, Transform root, PrototypeVisualResources owner,
        Material[] palette, ModelData high, ModelData low)
    {
        if (!model || !root || !owner || palette == null || palette.Length != 16 || high == null || low == null ||
            !high.DirectUV || !low.DirectUV) throw new System.IO.InvalidDataException("Animal well requires complete native-material Caravan models");
        AirshipAnimalWellGeometry existing = model.GetComponent<AirshipAnimalWellGeometry>(); if (existing) return existing;
        AirshipAnimalWellGeometry geometry = model.gameObject.AddComponent<AirshipAnimalWellGeometry>();
        geometry.modelRoot = model; geometry.shipRoot = root; geometry.network = root.GetComponent<ZNetView>();
        geometry.resources = owner; geometry.materials = palette;
        // Each LOD is handled separately; low selects the LOD1 ranges, expected counts and child
        // names.
        geometry.SplitRenderDeck(high, false); geometry.SplitRenderDeck(low, true);
        geometry.RefitRigging(high, false); geometry.RefitRigging(low, true);
        geometry.PrepareDeckPhysics("MA_COL_Deck_03"); geometry.PrepareDeckPhysics("MA_COL_Deck_04");
        // outsideSolids is captured after PrepareWell, so it holds the six deck strips plus the
        // five timber colliders. FindBarrels only validates and records the source barrels.
        geometry.PrepareWell(); geometry.PrepareEscape(); geometry.FindBarrels(); geometry.outsideSolids = geometry.permanent.ToArray();
        geometry.coverSolids = geometry.covered.ToArray(); geometry.covers = geometry.coverObjects.ToArray(); geometry.MoveFuelProxy();
        // Only here, with every check passed, are the Static and Rigging meshes swapped and the
        // source deck and barrel colliders turned off.
        for (int i = 0; i < geometry.pendingFilters.Count; i++) geometry.pendingFilters[i].sharedMesh = geometry.pendingMeshes[i];
        foreach (Collider source in geometry.replacedDecks) source.enabled = false;
        foreach (Collider source in geometry.removedBarrels) source.enabled = false;
        geometry.ApplyState();
        // Bounds are recomputed because cover renderers were appended to both LODs.
        LODGroup group = model.GetComponent<LODGroup>(); if (group) group.RecalculateBounds();
        Plugin.Log.LogInfo("ANIMAL WELL ready; floorY=-1.20; opening=5.8x8.0; deckProxiesReplaced=2; outsideDeckBoxes=6; coverBoxes=2; barrelsRemoved=2; source geometry unchanged");
        return geometry;
    }

    /// <summary>
    /// Opening takes effect at once. Closing takes effect at once only if no player is in the
    /// opening; otherwise requestedOpen becomes false and Update completes the close later. A
    /// repeat call with an already settled value does nothing.
    /// </summary>
    internal void SetOpen(bool occupied)
    {
        if (requestedOpen == occupied && opened == occupied) return;
        requestedOpen = occupied; if (occupied || !CrewInOpening()) opened = occupied; ApplyState();
    }
    /// <summary>
    /// Completes a pending close once the opening is empty. It calls ApplyState every frame, so
    /// colliders follow changes in network validity.
    /// </summary>
    void Update() { if (requestedOpen != opened && (requestedOpen || !CrewInOpening())) opened = requestedOpen; ApplyState(); }
    /// <summary>
    /// Looks the ZNetView up again if it was missing at creation. Colliders are enabled only while
    /// that view is valid.
    /// </summary>
    private bool Live() { if (!network && shipRoot) network = shipRoot.GetComponent<ZNetView>(); return network && network.IsValid(); }
    /// <summary>
    /// Writes each property only when it differs. Covers show while closed, and outside solids
    /// follow liveness alone. Cover slabs are solid only when live and closed. The ladder is shown
    /// while open and usable only when live and open.
    /// </summary>
    void ApplyState()
    {
        bool live = Live();
        foreach (GameObject cover in covers) if (cover && cover.activeSelf == opened) cover.SetActive(!opened);
        foreach (Collider solid in outsideSolids) if (solid && solid.enabled != live) solid.enabled = live;
        foreach (Collider solid in coverSolids) if (solid && solid.enabled != (live && !opened)) solid.enabled = live && !opened;
        if (escapeRoot && escapeRoot.activeSelf != opened) escapeRoot.SetActive(opened);
        if (escapeUse && escapeUse.enabled != (live && opened)) escapeUse.enabled = live && opened;
        foreach (Collider source in replacedDecks) if (source && source.enabled) source.enabled = false;
        foreach (Collider source in removedBarrels) if (source && source.enabled) source.enabled = false;
    }
    /// <summary>
    /// Tests each living player's body bounds, moved into model space, against a box from y -1.35
    /// to 0.04. That is 0.15 below the well floor and 0.04 above the deck. A player also counts
    /// only if their lowest point is below 0.035, so someone standing on the deck surface does not
    /// hold the well open.
    /// </summary>
    private bool CrewInOpening()
    {
        if (!modelRoot) return false;
        Bounds local = new(new Vector3(0,(FloorY+DeckY)*0.5f-0.055f,3.5f), new Vector3(MaxX-MinX,DeckY-FloorY+0.19f,MaxZ-MinZ));
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player || player.IsDead()) continue;
            CapsuleCollider cap = player.GetComponent<CapsuleCollider>();
            // Without a capsule collider, a 0.98 by 1.85 box centered 0.9 above the player's
            // position is used as the body.
            Bounds body = cap ? CaravanMovingParts.CapsuleBounds(cap) : new Bounds(player.transform.position + Vector3.up * 0.9f, new Vector3(0.98f,1.85f,0.98f));
            Bounds inside = TransformBounds(modelRoot.worldToLocalMatrix, body);
            if (inside.min.y < 0.035f && local.Intersects(inside)) return true;
        }
        return false;
    }
    /// <summary>
    /// Transforms all eight corners and encloses them, giving an axis-aligned box in the target
    /// space. Under rotation it can be looser than the tight bounds.
    /// </summary>
    private static Bounds TransformBounds(Matrix4x4 matrix, Bounds bounds)
    { Bounds result = new(matrix.MultiplyPoint3x4(bounds.center),Vector3.zero);
        for (int x=-1;x<=1;x+=2) for (int y=-1;y<=1;y+=2) for (int z=-1;z<=1;z+=2)
            result.Encapsulate(matrix.MultiplyPoint3x4(bounds.center+Vector3.Scale(bounds.extents,new Vector3(x,y,z))));
        return result; }

    /// <summary>
    /// Finds a top-level part by name and rejects a missing part, one with a parent, or one with a
    /// nonzero offset. The triangle ranges and bounds checks assume unshifted model-space
    /// coordinates.
    /// </summary>
    private static ModelPart Part(ModelData data, string name)
    {
        ModelPart part = Array.Find(data.Parts, p => p.Name == name);
        if (part == null || part.Parent.Length > 0 || Mathf.Abs(part.X)+Mathf.Abs(part.Y)+Mathf.Abs(part.Z) > 0.0001f)
            throw new System.IO.InvalidDataException("Animal well requires the original unshifted Caravan " + name + " part");
        return part;
    }

    /// <summary>
    /// LOD0 uses the MA_ child directly and LOD1 its MA_LOD1_ grandchild; if either is missing,
    /// this throws.
    /// </summary>
    private MeshFilter Filter(string part, bool low)
    {
        Transform source = modelRoot.Find("MA_" + part);
        if (source && low) source = source.Find("MA_LOD1_" + part);
        MeshFilter filter = source ? source.GetComponent<MeshFilter>() : null;
        if (!filter) throw new System.IO.InvalidDataException("Animal well cannot find actual " + part + " LOD " + (low ? 1 : 0));
        return filter;
    }

    private void Replace(MeshFilter filter, Mesh mesh)
    {
        pendingFilters.Add(filter);
        pendingMeshes.Add(mesh);
    }
    /// <summary>
    /// The outside mesh replaces the Static filter. The cover mesh gets its own object with the
    /// full palette and is registered in the matching LOD so it switches with it. ApplyState
    /// toggles it through coverObjects.
    /// </summary>
    private void SplitRenderDeck(ModelData data, bool low)
    {
        int index = low?1:0;
        var render = PrepareDeck(data, low);
        Replace(Filter("Static", low), render.Item1);
        GameObject cover = new("MA_AnimalWellCover_LOD" + index);
        cover.transform.SetParent(modelRoot,false);
        cover.AddComponent<MeshFilter>().sharedMesh = render.Item2;
        MeshRenderer renderer = cover.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        renderer.receiveShadows = true;
        coverObjects.Add(cover);
        AppendLod(renderer, index);
    }
    /// <summary>
    /// Builds, or returns from cache, the outside and cover meshes for one LOD. Triangles outside
    /// the ranges go straight into outside. Each selected triangle must use slot 4 or 8 and lie
    /// between y -0.2501 and 0.0054. It is then clipped against the four opening planes in turn.
    /// </summary>
    internal static (Mesh,Mesh) PrepareDeck(ModelData data, bool low)
    {
        int index = low?1:0; if (decks[index].Item1) return decks[index];
        ModelPart source = Part(data, "Static");
        // Exact triangle and vertex counts tie the hard-coded ranges to this one source layout.
        if (source.Indices.Length / 3 != (low?12172:45084) || source.Vertices.Length != (low?36178:125088)) throw new System.IO.InvalidDataException("Animal well source deck does not match its audited topology");
        MeshData outside = new(source, null);
        MeshData exactCover = new();
        int selected = 0;
        int[,] ranges = low ? LowDeck : HighDeck;
        for (int i = 0; i < source.Indices.Length; i += 3)
        {
            int triangle = i / 3, a = source.Indices[i], b = source.Indices[i + 1], c = source.Indices[i + 2];
            if (!InRanges(triangle, ranges)) { outside.Triangle(a, b, c, source.Vertices[a].Slot); continue; }
            selected++;
            List<Vertex> polygon = new() { outside.VertexAt(a), outside.VertexAt(b), outside.VertexAt(c) };
            foreach (Vertex vertex in polygon) if ((vertex.Slot != 4 && vertex.Slot != 8) || vertex.P.y < -0.2501f || vertex.P.y > 0.0054f)
                throw new System.IO.InvalidDataException("Animal well deck island selection contains unrelated geometry");
            // At each plane the part beyond goes to outside and the rest continues. For a plank
            // crossing x 2.9, plane 1 keeps the piece with x up to 2.9 and sends the remainder to
            // outside; planes 2 and 3 then trim in z. Whatever survives all four planes becomes
            // cover.
            for (int plane = 0; plane < 4 && polygon.Count >= 3; plane++)
            { outside.Polygon(Clip(polygon, plane, false)); polygon = Clip(polygon, plane, true); }
            exactCover.Polygon(polygon);
        }
        // The selection count must equal the ranges' total, 726 or 3300, and at least 100 cover
        // triangles must remain.
        if (selected != (low?726:3300) || exactCover.TriangleCount < 100) throw new System.IO.InvalidDataException("Animal well did not extract the audited central plank cover");
        // Meshes stay CPU-readable only when the process was started with -airships-smoke-test.
        bool readable = Array.IndexOf(Environment.GetCommandLineArgs(),"-airships-smoke-test")>=0;
        Mesh outsideMesh = outside.Build("MA_AnimalWell_OutsideDeck_LOD" + index, readable);
        // If the cover build throws, the already built outside mesh is destroyed, so nothing
        // partial is cached.
        try { decks[index] = (outsideMesh, exactCover.Build("MA_AnimalWell_ExactCover_LOD" + index, readable)); }
        catch { UnityEngine.Object.Destroy(outsideMesh); throw; }
        Plugin.Log.LogInfo("ANIMAL WELL DECK lod=" + index + "; auditedTriangles=" + selected + "; outsideTriangles=" +
            outside.TriangleCount + "; exactCoverTriangles=" + exactCover.TriangleCount + "; sourceTriangles=" + source.Indices.Length/3 + "; UV/normals preserved");
        return decks[index];
    }
    /// <summary>
    /// Requires exactly two LODs. The renderer list is copied, extended and written back, and it
    /// takes effect through SetLODs.
    /// </summary>
    private void AppendLod(Renderer renderer, int index)
    {
        LODGroup group = modelRoot.GetComponent<LODGroup>();
        if (!group) throw new System.IO.InvalidDataException("Animal well requires the existing two native model LODs");
        LOD[] lods = group.GetLODs();
        if (lods.Length != 2) throw new System.IO.InvalidDataException("Unexpected Caravan LOD count");
        List<Renderer> renderers = new List<Renderer>(lods[index].renderers); renderers.Add(renderer);
        lods[index].renderers = renderers.ToArray();
        group.SetLODs(lods);
    }
    /// <summary>
    /// Linear scan of half-open ranges, run once per source triangle.
    /// </summary>
    private static bool InRanges(int triangle, int[,] ranges) { for (int i=0;i<ranges.GetLength(0);i++) if (triangle>=ranges[i,0] && triangle<ranges[i,1]) return true; return false; }

    private void RefitRigging(ModelData data, bool low)
    {
        Replace(Filter("Rigging", low), PrepareRigging(data, low));
    }
    /// <summary>
    /// Builds, or returns from cache, the refitted rigging. Positions first pass through
    /// AirshipTableLampGeometry.ApplyPositions for this context. The fuel crate's triangle range is
    /// then verified by bounds and every vertex it uses is shifted 2.1 toward negative z. Barrel
    /// triangles are dropped from the render index list that AirshipCraneGeometry and
    /// AirshipTableLampGeometry produce.
    /// </summary>
    internal static Mesh PrepareRigging(ModelData data, bool low)
    {
        int index=low?1:0; if (rigging[index]) return rigging[index];
        ModelPart part=Part(data,"Rigging");
        if (part.Indices.Length/3!=(low?29516:65136) || part.Vertices.Length!=(low?55687:139712)) throw new System.IO.InvalidDataException("Animal well requires the audited Caravan fixtures");
        string context=low?"caravan_lod1":"caravan";
        Vector3[] p=new Vector3[part.Vertices.Length];
        for(int i=0;i<p.Length;i++){ModelVertex v=part.Vertices[i];p[i]=new(v.X,v.Y,v.Z);} AirshipTableLampGeometry.ApplyPositions(context,part,p);
        int fuelStart=low?204:748, fuelEnd=low?408:1496;
        Bounds fuel=AuditFixture(part,fuelStart,fuelEnd,4,4);
        // The crate, measured in source coordinates, must sit near x 2.4 and z -0.6, 1.5 to 1.6
        // wide and 1.2 to 1.3 tall.
        if (Mathf.Abs(fuel.center.x-2.4f)>0.02f || Mathf.Abs(fuel.center.z+0.6f)>0.02f || fuel.size.x<1.5f || fuel.size.x>1.6f || fuel.size.y<1.2f || fuel.size.y>1.3f) throw new System.IO.InvalidDataException("Animal well fuel island range no longer matches its original crate");
        HashSet<int> movedVertices=new();
        // A vertex shared by several crate triangles is collected once and therefore shifts once.
        // The crate center moves from z -0.6 to -2.7, the position MoveFuelProxy accepts as
        // already moved.
        for(int i=fuelStart*3;i<fuelEnd*3;i++) movedVertices.Add(part.Indices[i]);
        foreach(int vertex in movedVertices) p[vertex]+=new Vector3(0,0,-2.1f);
        int fwdBarrelStart=low?1514:5704, fwdBarrelEnd=low?2504:9300,aftBarrelStart=low?2504:9300,aftBarrelEnd=low?3478:12896;
        Bounds fwd=AuditFixture(part,fwdBarrelStart,fwdBarrelEnd,4,8),aft=AuditFixture(part,aftBarrelStart,aftBarrelEnd,4,8);
        if(Mathf.Abs(fwd.center.x-2.5375f)>0.02f || Mathf.Abs(fwd.center.z-6.475f)>0.02f || Mathf.Abs(aft.center.x-2.45f)>0.02f || Mathf.Abs(aft.center.z+2.45f)>0.02f || fwd.min.y<0.02f || aft.min.y<0.02f || fwd.max.y>1.67f || aft.max.y>1.67f) throw new System.IO.InvalidDataException("Animal well barrel ranges contain unrelated original fixtures");
        HashSet<ulong> removed=new();
        // The two barrel ranges are contiguous, so one loop from the forward start to the aft end
        // covers both. A repeated vertex triple throws because matching is done by triple.
        for(int i=fwdBarrelStart*3;i<aftBarrelEnd*3;i+=3) if(!removed.Add(Key(part.Indices[i],part.Indices[i+1],part.Indices[i+2]))) throw new System.IO.InvalidDataException("Animal well barrel source has duplicate triangle identities");
        int[] render=AirshipCraneGeometry.RenderIndices(context,part);render=AirshipTableLampGeometry.RenderIndices(context,part,render);
        List<int> indices=new(render.Length);int removedCount=0;
        // Matching is by ordered index triple. The count check below must then find 1964 or 7192
        // removed, equal to the barrel ranges' size, and 25708 or 52166 kept.
        for(int i=0;i<render.Length;i+=3){if(removed.Contains(Key(render[i],render[i+1],render[i+2]))){removedCount++;continue;}indices.Add(render[i]);indices.Add(render[i+1]);indices.Add(render[i+2]);}
        if(removedCount!=(low?1964:7192) || indices.Count/3!=(low?25708:52166)) throw new System.IO.InvalidDataException("Animal well barrel removal overlaps another fixture filter");
        // Built on the shifted positions, with each triangle taking its first vertex's slot.
        MeshData render32=new(part,p);
        for(int i=0;i<indices.Count;i+=3) render32.Triangle(indices[i],indices[i+1],indices[i+2],part.Vertices[indices[i]].Slot);
        bool readable=Array.IndexOf(Environment.GetCommandLineArgs(),"-airships-smoke-test")>=0;
        rigging[index]=render32.Build("MA_AnimalWell_RefittedRigging_LOD"+index,readable);
        Plugin.Log.LogInfo("ANIMAL WELL FIXTURES lod="+index+"; removedBarrelTriangles="+removedCount+"; movedFuelTriangles="+(fuelEnd-fuelStart)+"; movedFuelVertices="+movedVertices.Count+"; renderedTriangles="+render32.TriangleCount+"; fuelShift=(0,0,-2.1); source unchanged");
        return rigging[index];
    }
    /// <summary>
    /// Destroys the cached meshes for both LODs and clears the slots, so the next Prepare call
    /// rebuilds them.
    /// </summary>
    internal static void ReleaseCache()
    {
        for (int i=0;i<decks.Length;i++){ if(decks[i].Item1)UnityEngine.Object.Destroy(decks[i].Item1);if(decks[i].Item2)UnityEngine.Object.Destroy(decks[i].Item2);
            if(rigging[i])UnityEngine.Object.Destroy(rigging[i]);decks[i]=default;rigging[i]=null;}
    }
    /// <summary>
    /// Packs three indices into one key with b shifted 18 bits and a 36 bits. With at most 139712
    /// vertices checked above, under 2^18, each index fits its field.
    /// </summary>
    private static ulong Key(int a,int b,int c)=>((ulong)(uint)a<<36)|((ulong)(uint)b<<18)|(uint)c;
    /// <summary>
    /// Encloses, in source coordinates, every vertex used by triangles first through last-1. With
    /// minSlot equal to maxSlot the slot must be exactly that value; otherwise it must lie in range
    /// and be 4, 5 or 8. An empty range returns default bounds.
    /// </summary>
    private static Bounds AuditFixture(ModelPart part,int first,int last,int minSlot,int maxSlot)
    {
        Bounds bounds=default;bool any=false;
        for(int i=first*3;i<last*3;i++){ModelVertex v=part.Vertices[part.Indices[i]];if(v.Slot<minSlot||v.Slot>maxSlot||(minSlot!=maxSlot&&v.Slot!=4&&v.Slot!=5&&v.Slot!=8)) throw new System.IO.InvalidDataException("Animal well fixture range has an unexpected material");Vector3 p=new(v.X,v.Y,v.Z);if(!any){bounds=new(p,Vector3.zero);any=true;}else bounds.Encapsulate(p);}
        return bounds;
    }
    private Collider SourceCollider(string name)
    {
        Transform source = shipRoot.Find(name); Collider collider = source ? source.GetComponent<Collider>() : null;
        if (!collider) throw new System.IO.InvalidDataException("Animal well original physical proxy is missing: " + name);
        return collider;
    }
    /// <summary>
    /// Maps the mesh's own bounds through the collider transform into model space, so it needs a
    /// MeshCollider with a readable mesh.
    /// </summary>
    private Bounds ColliderBoundsInModel(Collider collider)
    {
        MeshCollider mesh = collider as MeshCollider;
        if (!mesh || !mesh.sharedMesh || !mesh.sharedMesh.isReadable) throw new System.IO.InvalidDataException("Animal well requires the original readable convex proxy: " + collider.name);
        return TransformBounds(modelRoot.worldToLocalMatrix * collider.transform.localToWorldMatrix, mesh.sharedMesh.bounds);
    }
    /// <summary>
    /// Accepts only an eight-vertex axis-aligned box with its top at y 0 and bottom at -0.24 in
    /// model space. It splits this into full-depth port and starboard strips, aft and fore strips
    /// within the opening's x span, and a cover slab over the overlap. The source collider is
    /// queued for disabling.
    /// </summary>
    private void PrepareDeckPhysics(string name)
    {
        Collider collider=SourceCollider(name);MeshCollider mesh=(MeshCollider)collider;Bounds original=ColliderBoundsInModel(collider);
        Matrix4x4 toModel=modelRoot.worldToLocalMatrix*collider.transform.localToWorldMatrix;Vector3[] verts=mesh.sharedMesh.vertices;
        if(verts.Length!=8 || Mathf.Abs(original.max.y)>0.001f || Mathf.Abs(original.min.y+0.24f)>0.001f) throw new System.IO.InvalidDataException("Animal well deck proxy changed its original flat box shape");
        // Every corner must lie within 0.0002 of a min or max face on each axis, which rejects
        // rotated or skewed proxies.
        foreach(Vector3 point in verts){Vector3 p=toModel.MultiplyPoint3x4(point);for(int axis=0;axis<3;axis++) if(Mathf.Min(Mathf.Abs(p[axis]-original.min[axis]),Mathf.Abs(p[axis]-original.max[axis]))>0.0002f) throw new System.IO.InvalidDataException("Animal well refuses to flatten a non-axis-aligned original deck");}
        // For a deck spanning x -3.2 to 3.2, xStart is -2.9 and xEnd 2.9, giving port and
        // starboard strips 0.3 wide.
        float xStart=Mathf.Max(original.min.x,MinX),xEnd=Mathf.Min(original.max.x,MaxX),zStart=Mathf.Max(original.min.z,MinZ),zEnd=Mathf.Min(original.max.z,MaxZ);
        if(xEnd<=xStart || zEnd<=zStart) throw new System.IO.InvalidDataException("Animal well selected deck does not intersect its opening");
        string id="MA_COL_AnimalWell_"+name.Substring("MA_COL_".Length);
        PieceOfDeck(id+"_Port",original.min.x,xStart,original.min.z,original.max.z,original,false,collider.sharedMaterial);
        PieceOfDeck(id+"_Starboard",xEnd,original.max.x,original.min.z,original.max.z,original,false,collider.sharedMaterial);
        PieceOfDeck(id+"_Aft",xStart,xEnd,original.min.z,zStart,original,false,collider.sharedMaterial);
        PieceOfDeck(id+"_Fore",xStart,xEnd,zEnd,original.max.z,original,false,collider.sharedMaterial);
        PieceOfDeck(id+"_Cover",xStart,xEnd,zStart,zEnd,original,true,collider.sharedMaterial);
        replacedDecks.Add(collider);
    }
    private void PieceOfDeck(string name,float x0,float x1,float z0,float z1,Bounds original,bool cover,PhysicsMaterial material)
    {
        // Pieces thinner than 0.0001 in x or z are skipped, so a deck already inside the opening
        // on one side yields fewer strips.
        if(x1-x0<0.0001f||z1-z0<0.0001f)return;
        AddPhysics(name,new Vector3((x0+x1)*0.5f,original.center.y,(z0+z1)*0.5f),new Vector3(x1-x0,original.size.y,z1-z0),cover,material);
    }
    /// <summary>
    /// Colliders start disabled on the piece layer until ApplyState enables them; the cover flag
    /// decides which list owns each one.
    /// </summary>
    private BoxCollider AddPhysics(string name,Vector3 center,Vector3 size,bool cover=false,PhysicsMaterial material=null)
    {
        GameObject go = new(name); go.transform.SetParent(modelRoot,false);
        go.transform.localPosition = center; go.layer = LayerMask.NameToLayer("piece");
        BoxCollider col = go.AddComponent<BoxCollider>(); col.size = size; col.sharedMaterial = material; col.enabled = false;
        (cover?covered:permanent).Add(col); return col;
    }
    /// <summary>
    /// Floor and four walls share one timber mesh in slot 4. The floor's top is at FloorY. Walls
    /// are 0.14 thick and sit just outside the opening, and the side walls run 0.28 longer to close
    /// the corners. Each box also gets a permanent collider.
    /// </summary>
    private void PrepareWell()
    {
        if(permanent.Count!=6||covered.Count!=2) throw new System.IO.InvalidDataException("Animal well must preserve six outside deck strips and two complementary cover slabs");
        MeshData timber=new();
        WellBox(timber,"Floor",new Vector3(0,FloorY-0.08f,3.5f),new Vector3(MaxX-MinX,0.16f,MaxZ-MinZ));
        WellBox(timber,"PortWall",new Vector3(MinX-0.07f,(FloorY+DeckY)*0.5f,3.5f),new Vector3(0.14f,DeckY-FloorY,MaxZ-MinZ+0.28f));
        WellBox(timber,"StarboardWall",new Vector3(MaxX+0.07f,(FloorY+DeckY)*0.5f,3.5f),new Vector3(0.14f,DeckY-FloorY,MaxZ-MinZ+0.28f));
        WellBox(timber,"AftWall",new Vector3(0,(FloorY+DeckY)*0.5f,MinZ-0.07f),new Vector3(MaxX-MinX,DeckY-FloorY,0.14f));
        WellBox(timber,"ForeWall",new Vector3(0,(FloorY+DeckY)*0.5f,MaxZ+0.07f),new Vector3(MaxX-MinX,DeckY-FloorY,0.14f));
        Render("MA_AnimalWellTimber",resources.Own(timber.Build("MA_AnimalWellTimber",true)),modelRoot).shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
    }
    private void WellBox(MeshData render,string name,Vector3 center,Vector3 size)
    { render.Box(center,size,4);AddPhysics("MA_COL_AnimalWell_"+name,center,size); }
    private MeshRenderer Render(string name,Mesh mesh,Transform parent)
    { GameObject go=new(name);go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;
        MeshRenderer renderer=go.AddComponent<MeshRenderer>();renderer.sharedMaterials=materials;renderer.receiveShadows=true;return renderer; }
    /// <summary>
    /// The ladder lives under escapeRoot so ApplyState can show it only while open. Its use box
    /// sits on the non-solid layer by the port wall at z 0.8 and starts disabled. The Ladder
    /// targets an exit at x -3.65, outside the port wall and just above the deck, turned -90
    /// degrees about y.
    /// </summary>
    private void PrepareEscape()
    {
        escapeRoot=new("MA_AnimalWellEscape");escapeRoot.transform.SetParent(modelRoot,false);
        GameObject use=new("MA_AnimalWellEscapeUse");use.transform.SetParent(escapeRoot.transform,false);use.transform.localPosition=new Vector3(-2.70f,-0.6f,0.80f);
        int nonSolidLayer=LayerMask.NameToLayer("piece_nonsolid");
        if(nonSolidLayer<0)throw new System.IO.InvalidDataException("Native non-solid interaction layer is unavailable");
        use.layer=nonSolidLayer;BoxCollider col=use.AddComponent<BoxCollider>();col.size=new Vector3(0.20f,1.25f,0.85f);col.enabled=false;escapeUse=col;
        Transform exit=new GameObject("MA_AnimalWellEscapeExit").transform;exit.SetParent(escapeRoot.transform,false);exit.localPosition=new Vector3(-3.65f,0.15f,0.80f);exit.localRotation=Quaternion.Euler(0,-90,0);
        Ladder ladder=use.AddComponent<Ladder>();ladder.m_name="Лестница из загона";ladder.m_targetPos=exit;ladder.m_useDistance=2.5f;
        // Five rungs 0.30 apart from y -1.02 to 0.18, between two rails at z 0.38 and 1.22 that
        // span y -1.18 to 0.34.
        MeshData rungs=new();for(int i=0;i<5;i++)rungs.Box(new Vector3(-2.82f,-1.02f+i*0.30f,0.8f),new Vector3(0.12f,0.08f,0.76f),4);
        rungs.Box(new Vector3(-2.84f,-0.42f,0.38f),new Vector3(0.10f,1.52f,0.09f),4);rungs.Box(new Vector3(-2.84f,-0.42f,1.22f),new Vector3(0.10f,1.52f,0.09f),4);
        Render("MA_AnimalWellEscapeRungs",resources.Own(rungs.Build("MA_AnimalWellEscapeRungs",true)),escapeRoot.transform);
    }
    /// <summary>
    /// Checks that the two source barrel colliders match the forward and aft positions
    /// PrepareRigging verified, then records them for disabling.
    /// </summary>
    private void FindBarrels()
    {
        for(int i=0;i<2;i++){
            Collider collider=SourceCollider("MA_COL_Barrel"+i);Bounds bounds=ColliderBoundsInModel(collider);
            float z=i==0?6.475f:-2.45f,x=i==0?2.5375f:2.45f;
            if(Mathf.Abs(bounds.center.x-x)>0.02f||Mathf.Abs(bounds.center.z-z)>0.02f||bounds.min.y<0.02f||bounds.max.y>1.67f)
                throw new System.IO.InvalidDataException("Animal well barrel collider no longer matches its exact source fixture");
            removedBarrels.Add(collider);
        }
    }
    private void MoveFuelProxy()
    {
        // The cargo crate collider follows its rendered fixture 2.1 aft.
        Collider collider=SourceCollider("MA_COL_CargoCrate1");Bounds bounds=ColliderBoundsInModel(collider);
        if(Mathf.Abs(bounds.center.x-2.4f)>0.02f) throw new System.IO.InvalidDataException("Animal well cannot identify the original fuel collision");
        // The offset goes through TransformVector, so it follows the model's rotation and scale. A
        // collider already at z -2.7 is left alone, so repeated setup does not shift it twice; any
        // other z throws.
        if(Mathf.Abs(bounds.center.z+0.6f)<0.02f) collider.transform.position+=modelRoot.TransformVector(new Vector3(0,0,-2.1f));
        else if(Mathf.Abs(bounds.center.z+2.7f)>0.02f) throw new System.IO.InvalidDataException("Fuel collision was shifted to an unexpected location");
    }

    /// <summary>
    /// Signed distance to one side of the opening, positive toward the inside: plane 0 is x = MinX,
    /// 1 is x = MaxX, 2 is z = MinZ, 3 is z = MaxZ.
    /// </summary>
    private static float Distance(Vector3 p, int plane)
    {
        switch (plane) { case 0: return p.x - MinX; case 1: return MaxX - p.x; case 2: return p.z - MinZ; default: return MaxZ - p.z; }
    }
    /// <summary>
    /// One Sutherland–Hodgman pass against a single plane. Passing inside as false flips the sign,
    /// so the same routine returns the part beyond the plane. A crossing edge gets a new vertex at
    /// t = previous / (previous - current); for 0.2 and -0.6 that is 0.25 along the edge.
    /// </summary>
    private static List<Vertex> Clip(List<Vertex> input, int plane, bool inside)
    {
        List<Vertex> output = new(); if (input.Count == 0) return output;
        Vertex previous = input[input.Count - 1];
        float previousValue = Distance(previous.P, plane) * (inside ? 1 : -1);
        bool previousInside = previousValue >= 0f;
        foreach (Vertex current in input)
        {
            float currentValue = Distance(current.P, plane) * (inside ? 1 : -1);
            bool currentInside = currentValue >= 0f;
            if (previousInside != currentInside) output.Add(Vertex.Lerp(previous, current, previousValue / (previousValue - currentValue)));
            if (currentInside) output.Add(current);
            previous = current; previousValue = currentValue; previousInside = currentInside;
        }
        return output;
    }
}
