/*
 * Turns an airship cabin into a comfort area built from native Valheim pieces. Create removes the
 * berth triangles from both interior LOD meshes and disables the original berth collider. It then
 * places two armchairs, a rug, a banner, a table with no visuals and a ceiling brazier under a
 * decor root, registering each as a non-removable comfort Piece copied from its native prefab.
 * Apply runs at creation and every frame, switching the comfort gate, the brazier flame and the
 * copied chair colliders with the ship's network view. AirshipCabinHeat sits on the flame object
 * and warms the local player inside a fixed cabin box, while the berth-free meshes are cached
 * statically per LOD until ReleaseCache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAirships
{
	internal sealed class AirshipCabinComfort : MonoBehaviour
	{
		internal const string BerthProxyName = "MA_COL_INT_Crew_Berth";
		/// <summary>
		/// Equals the triangle range 5204 to 6337 that PrepareInterior drops (6338 - 5204 = 1134).
		/// </summary>
		internal const int RemovedBerthTriangles = 1134;
		private const float Floor = 0.3675f;
		private const float ChairY = 0.379732f;
		/// <summary>
		/// Static cache of berth-free interior meshes, with slot 0 for high LOD and slot 1 for low;
		/// each is built once and returned to every later caller until ReleaseCache.
		/// </summary>
		private static readonly Mesh[] interiors = new Mesh[2];
		/// <summary>
		/// Chair colliders that are created disabled; Apply enables them only while the ship is
		/// live.
		/// </summary>
		private readonly List<Collider> solids = new();
		/// <summary>
		/// pieces and sources grow together, one entry per Register call in creation order; Create
		/// relies on the brazier being registered last.
		/// </summary>
		private readonly List<Piece> pieces = new();
		private readonly List<string> sources = new();
		private ZNetView view;
		/// <summary>
		/// liveGate is the comfort object of every registered piece except the brazier; fireGate
		/// holds the brazier flames, light and heat component.
		/// </summary>
		private GameObject liveGate, fireGate;
		private Collider berth;
		private Transform model;

		internal Piece[] Pieces { get; private set; }
		internal string[] SourcePrefabs { get; private set; }
		internal Transform[] SeatsTransform { get; private set; }
		internal Transform[] SeatUseTransforms { get; private set; }
		internal Chair[] Chairs { get; private set; }
		internal AirshipPassengerPoint PrimarySeat { get; private set; }
		internal AirshipCabinHeat HeatEffect { get; private set; }
		internal Transform DecorRoot { get; private set; }
		/// <summary>
		/// Lies inside the box that AirshipCabinHeat.Contains tests: x 0 is within ±2.23, y 0.42 is
		/// within 0.2 to 3.1, and z -8.05 is within -10.85 to -5.15.
		/// </summary>
		internal Vector3 TestPosition => new(0f, 0.42f, -8.05f);
		internal bool Live => view && view.IsValid();

		/// <summary>
		/// The decor root stays inactive until every piece, gate and heat component is attached,
		/// then is activated once, and Apply brings the gates in line with the current network
		/// state. Any missing prefab, passenger point, mesh or collider throws
		/// InvalidDataException.
		/// </summary>
		internal static AirshipCabinComfort Create(Transform model, Transform ship, PrototypeVisualResources owner, Airships.Core.ModelData high, Airships.Core.ModelData low)
		{
			var comfort = model.gameObject.AddComponent<AirshipCabinComfort>();
			comfort.model = model;
			comfort.view = ship.GetComponent<ZNetView>();
			var root = new GameObject("MA_CabinComfort");
			root.SetActive(false);
			root.transform.SetParent(model, false);
			comfort.DecorRoot = root.transform;
			comfort.liveGate = new GameObject("MA_CabinComfortLive");
			comfort.liveGate.transform.SetParent(comfort.DecorRoot, false);
			comfort.liveGate.SetActive(false);
			comfort.RemoveBerth(high, false);
			comfort.RemoveBerth(low, true);
			// The berth collider is looked up under the ship rather than the model, and Apply
			// keeps disabling it every frame.
			var originalBerth = ship.Find(BerthProxyName);
			comfort.berth = originalBerth ? originalBerth.GetComponent<Collider>() : null;
			if (!comfort.berth)
				throw new System.IO.InvalidDataException("Caravan's original berth collision is missing");
			comfort.berth.enabled = false;

			comfort.SeatsTransform = new Transform[2];
			comfort.SeatUseTransforms = new Transform[2];
			var chairs = new List<Chair>();
			// Chair 0 (z -6.2) takes over the ship's existing passenger point 0; chair 1 (z -7.4)
			// gets a new Chair component instead.
			for (var i = 0; i < 2; i++)
			{
				var chair = comfort.Decor(owner, "piece_chair03", "MA_NativeCabinArmchair" + i,
					new Vector3(1.65f, ChairY, i == 0 ? -6.2f : -7.4f),
					Quaternion.Euler(0f, -90f, 0f));
				comfort.CopyChairSolids(chair, Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chair03"));
				var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chair03");
				var native = prefab.GetComponent<Chair>();
				if (!native || native.m_attachPoint == null)
					throw new System.IO.InvalidDataException("Native darkwood chair attachment is missing");
				if (i == 0)
				{
					AirshipPassengerPoint seat0 = null;
					foreach (var point in ship.GetComponentsInChildren<AirshipPassengerPoint>(true))
						if (point.Index == 0 && !point.Bow)
							seat0 = point;
					if (seat0 == null || seat0.Point == null)
						throw new System.IO.InvalidDataException("Caravan's existing passenger lease 0 is missing");
					// Raising the use transform 0.5 and centring its box at zero puts the box at
					// the same height as chair 1's box, which is centred 0.5 up on the chair
					// itself.
					seat0.transform.SetPositionAndRotation(chair.position + model.up * 0.5f, chair.rotation);
					// The native attach point is expressed in the prefab root's local space, then
					// mapped through this chair into world space, so the seat sits where the
					// native chair's would.
					seat0.Point.SetPositionAndRotation(chair.TransformPoint(prefab.transform.InverseTransformPoint(native.m_attachPoint.position)), chair.rotation);
					seat0.Animation = native.m_attachAnimation;
					seat0.DetachOffset = new Vector3(0f, 0.1f, 0.95f);
					// The layer only changes if the view is already valid during Create.
					if (comfort.Live)
						seat0.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
					var collider = seat0.GetComponent<BoxCollider>();
					collider.center = Vector3.zero;
					collider.size = new Vector3(0.65f, 0.55f, 0.65f);
					comfort.PrimarySeat = seat0;
					comfort.SeatsTransform[i] = seat0.Point;
					comfort.SeatUseTransforms[i] = seat0.transform;
				}
				else
				{
					var attach = new GameObject("MA_CabinArmchairAttach1").transform;
					attach.SetParent(chair, false);
					attach.localPosition = prefab.transform.InverseTransformPoint(native.m_attachPoint.position);
					attach.localRotation = Quaternion.Inverse(prefab.transform.rotation) * native.m_attachPoint.rotation;
					var component = chair.gameObject.AddComponent<Chair>();
					component.m_attachPoint = attach;
					component.m_inShip = true;
					component.m_name = native.m_name;
					component.m_useDistance = native.m_useDistance;
					component.m_attachAnimation = native.m_attachAnimation;
					component.m_detachOffset = new Vector3(0f, 0.1f, 0.95f);
					chairs.Add(component);
					// Chair 1's interaction box is also registered in solids, so it stays disabled
					// until Apply sees the ship live.
					chair.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
					var collider = chair.gameObject.AddComponent<BoxCollider>();
					collider.center = Vector3.up * 0.5f;
					collider.size = new Vector3(0.65f, 0.55f, 0.65f);
					collider.enabled = false;
					comfort.solids.Add(collider);
					comfort.SeatsTransform[i] = attach;
					comfort.SeatUseTransforms[i] = chair;
				}
			}
			// Holds only chair 1's component, because chair 0 is used through the passenger point.
			comfort.Chairs = chairs.ToArray();
			comfort.Decor(owner, "rug_fur", "MA_NativeCabinLoxRug", new Vector3(0f, 0.3695f, -8f), Quaternion.identity, 0.65f);
			comfort.Decor(owner, "piece_banner01", "MA_NativeCabinComfortBanner", new Vector3(-2.25f, 3.6f, -8f), Quaternion.identity, 0.65f);
			// The table has no mesh and exists only as a comfort Piece, so it goes straight to
			// Register instead of Decor.
			var table = new GameObject("MA_NativeComfortNavigationTable").transform;
			table.SetParent(comfort.DecorRoot, false);
			table.localPosition = new Vector3(-1.65f, 0.9f, -6.5f);
			comfort.Register(table, "piece_table");
			var brazierNode = comfort.Decor(owner, "piece_brazierceiling01", "MA_NativeCabinBronzeBrazier",
				new Vector3(0.75f, 2.42f, -8.15f), Quaternion.identity);
			comfort.fireGate = new GameObject("MA_CabinBrazierFlame");
			comfort.fireGate.transform.SetParent(brazierNode, false);
			CopyNativeFlames(Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_brazierceiling01"), comfort.fireGate.transform, owner);
			var fireLight = comfort.fireGate.AddComponent<Light>();
			fireLight.type = LightType.Point;
			fireLight.range = 4f;
			fireLight.intensity = 0.9f;
			fireLight.color = new Color(1f, 0.58f, 0.25f);
			fireLight.shadows = LightShadows.None;
			fireLight.renderMode = LightRenderMode.ForcePixel;
			// Pieces were registered as chair 0, chair 1, rug, banner, table and brazier, so the
			// last one is the brazier; its comfort object becomes the flame gate instead of
			// liveGate.
			comfort.pieces[comfort.pieces.Count - 1].m_comfortObject = comfort.fireGate;
			comfort.Pieces = comfort.pieces.ToArray();
			comfort.SourcePrefabs = comfort.sources.ToArray();
			// Placing the heat on fireGate makes IsOn false whenever the flame gate is inactive.
			comfort.HeatEffect = comfort.fireGate.AddComponent<AirshipCabinHeat>();
			comfort.HeatEffect.Cabin = comfort;
			comfort.HeatEffect.Model = model;
			root.SetActive(true);
			comfort.Apply();
			return comfort;
		}

		/// <summary>
		/// Copies a native prefab's visuals under DecorRoot and registers it as a comfort piece. A
		/// null copy throws instead of leaving a gap in the cabin.
		/// </summary>
		private Transform Decor(PrototypeVisualResources owner, string prefab, string name, Vector3 position, Quaternion rotation, float scale = 1f)
		{
			var part = AirshipNativeDecor.Copy(DecorRoot, owner, prefab, name, position, rotation, scale);
			if (!part)
				throw new System.IO.InvalidDataException("Required native cabin comfort decoration is missing: " + prefab);
			part.gameObject.layer = LayerMask.NameToLayer("piece");
			Register(part, prefab);
			return part;
		}

		/// <summary>
		/// Rejects a prefab that has no Piece, comfort of zero or less, the Bed comfort group, or
		/// "bathtub" anywhere in its name, ignoring case. The copy keeps the native name, comfort
		/// value, group and category, but has no build requirements and cannot be removed.
		/// </summary>
		private void Register(Transform node, string prefab)
		{
			var original = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab);
			var piece = original ? original.GetComponent<Piece>() : null;
			if (!piece || piece.m_comfort <= 0 || piece.m_comfortGroup == Piece.ComfortGroup.Bed || prefab.IndexOf("bathtub", System.StringComparison.OrdinalIgnoreCase) >= 0)
				throw new System.IO.InvalidDataException("Cabin decoration must be an allowed native comfort Piece: " + prefab);
			var instance = node.gameObject.AddComponent<Piece>();
			instance.m_name = piece.m_name;
			instance.m_description = piece.m_description;
			instance.m_comfort = piece.m_comfort;
			instance.m_comfortGroup = piece.m_comfortGroup;
			instance.m_comfortObject = liveGate;
			instance.m_canBeRemoved = false;
			instance.m_resources = new Piece.Requirement[0];
			instance.m_category = piece.m_category;
			pieces.Add(instance);
			sources.Add(prefab);
		}

		/// <summary>
		/// Copies only enabled, non-trigger box colliders, re-expressing each one's position,
		/// rotation and scale relative to the prefab root before parenting it to the placed chair.
		/// For example, a collider with lossy scale (0.5, 1, 1) under a root of (0.5, 0.5, 0.5)
		/// gets local scale (1, 2, 2).
		/// </summary>
		private void CopyChairSolids(Transform chair, GameObject original)
		{
			foreach (var collider in original.GetComponentsInChildren<BoxCollider>(true))
				if (collider.enabled && !collider.isTrigger)
				{
					var node = new GameObject("MA_CabinChairSolid").transform;
					node.SetParent(chair, false);
					node.localPosition = original.transform.InverseTransformPoint(collider.transform.position);
					node.localRotation = Quaternion.Inverse(original.transform.rotation) * collider.transform.rotation;
					var childScale = collider.transform.lossyScale;
					var parentScale = original.transform.lossyScale;
					node.localScale = new Vector3(childScale.x / parentScale.x, childScale.y / parentScale.y, childScale.z / parentScale.z);
					node.gameObject.layer = LayerMask.NameToLayer("piece");
					var copy = node.gameObject.AddComponent<BoxCollider>();
					copy.center = collider.center;
					copy.size = collider.size;
					copy.sharedMaterial = collider.sharedMaterial;
					copy.enabled = false;
					solids.Add(copy);
				}
		}

		private void Update()
		{
			Apply();
		}

		/// <summary>
		/// An invalid or missing view hides the live gate and flame and disables the chair solids.
		/// The flame also goes out when the ship's lighting bool is false, which defaults to true
		/// when unset. Objects are only toggled when their active state actually differs.
		/// </summary>
		private void Apply()
		{
			var live = Live;
			if (liveGate && liveGate.activeSelf != live)
				liveGate.SetActive(live);
			var burning = live && view.GetZDO().GetBool(AirshipLighting.StateKey, true);
			if (fireGate && fireGate.activeSelf != burning)
				fireGate.SetActive(burning);
			if (berth) berth.enabled = false;
			foreach (var solid in solids)
				if (solid)
					solid.enabled = live;
		}

		/// <summary>
		/// Clones the particle systems from the native brazier's high-fire object onto target,
		/// positioned as they sit relative to the prefab root. Smoke, inactive, nested and non-leaf
		/// systems are skipped, and a missing Fireplace or high-fire object throws.
		/// </summary>
		private static void CopyNativeFlames(GameObject source, Transform target, PrototypeVisualResources owner)
		{
			var fireplace = source ? source.GetComponent<Fireplace>() : null;
			var high = fireplace && fireplace.m_enabledObjectHigh ? fireplace.m_enabledObjectHigh.transform : null;
			if (!high || !high.IsChildOf(source.transform))
				throw new System.IO.InvalidDataException("Native brazier high-fire visual state is unavailable");
			foreach (var particle in high.GetComponentsInChildren<ParticleSystem>(true))
			{
				var active = true;
				// Walks from the particle up to, but not including, the high-fire root; any
				// inactive object on that path means the system would not show natively.
				for (var current = particle.transform; current && current != high; current = current.parent)
					if (!current.gameObject.activeSelf)
					{
						active = false;
						break;
					}
				if (!active || particle.name.ToLowerInvariant().Contains("smoke"))
					continue;
				var nested = false;
				// A system under another particle system is skipped because copying the outer one
				// already brings it along.
				for (var parentTransform = particle.transform.parent; parentTransform && parentTransform != high; parentTransform = parentTransform.parent)
					if (parentTransform.GetComponent<ParticleSystem>())
					{
						nested = true;
						break;
					}
				if (nested)
					continue;
				var leaf = true;
				// Checks the particle's whole subtree; any component other than Transform,
				// ParticleSystem, its renderer or Light rejects the system.
				foreach (var component in particle.GetComponentsInChildren<Component>(true))
					if (component && !(component is Transform) && !(component is ParticleSystem) && !(component is ParticleSystemRenderer) && !(component is Light))
						leaf = false;
				if (!leaf)
					continue;
				var copy = Object.Instantiate(particle.gameObject, target, false);
				copy.name = "MA_NativeBrazier_" + particle.name;
				copy.transform.localPosition = source.transform.InverseTransformPoint(particle.transform.position);
				copy.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * particle.transform.rotation;
				var childScale = particle.transform.lossyScale;
				var parentScale = source.transform.lossyScale;
				copy.transform.localScale = new Vector3(childScale.x / parentScale.x, childScale.y / parentScale.y, childScale.z / parentScale.z);
				foreach (var renderer in copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
				{
					// sharedMaterials returns an array, so each cloned material, owned by owner
					// for later cleanup, must be written back through the setter.
					var materials = renderer.sharedMaterials;
					for (var i = 0; i < materials.Length; i++)
						if (materials[i])
							materials[i] = owner.Own(new Material(materials[i]) { name = "MA_Brazier_" + materials[i].name });
					renderer.sharedMaterials = materials;
					renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				}
				foreach (var light in copy.GetComponentsInChildren<Light>(true))
					light.shadows = LightShadows.None;
				copy.SetActive(true);
			}
		}

		/// <summary>
		/// The high LOD mesh lives on MA_Interior, the low LOD on its child MA_LOD1_Interior;
		/// either filter missing throws.
		/// </summary>
		private void RemoveBerth(Airships.Core.ModelData data, bool low)
		{
			var interior = model.Find("MA_Interior");
			if (low && interior) interior = interior.Find("MA_LOD1_Interior");
			var filter = interior ? interior.GetComponent<MeshFilter>() : null;
			if (!filter) throw new System.IO.InvalidDataException("Cabin berth original LOD mesh is unavailable");
			filter.sharedMesh = PrepareInterior(data, low);
		}

		internal static Mesh PrepareInterior(Airships.Core.ModelData data, bool low)
		{
			// Once a slot is filled, the cached mesh is returned without looking at data.
			var slot = low ? 1 : 0;
			if (interiors[slot]) return interiors[slot];
			var part = System.Array.Find(data.Parts, p => p.Name == "Interior");
			// Only a source with exactly 29295 vertices, 10698 triangles, no parent and zero
			// offset is accepted, since the berth is found by fixed triangle indices.
			if (part == null || part.Vertices.Length != 29295 || part.Indices.Length / 3 != 10698 ||
				part.Parent.Length != 0 || part.X != 0 || part.Y != 0 || part.Z != 0)
				throw new System.IO.InvalidDataException("Cabin berth removal requires the audited original Interior");
			// One index list per submesh, chosen by each vertex's Slot; a Slot of 16 or more would
			// throw an index error.
			var lists = new List<int>[16];
			for (var i = 0; i < lists.Length; i++) lists[i] = new List<int>();
			var vertices = new Vector3[part.Vertices.Length];
			var normals = new Vector3[vertices.Length];
			var uvs = new Vector2[vertices.Length];
			for (var i = 0; i < vertices.Length; i++)
			{
				var v = part.Vertices[i];
				vertices[i] = new Vector3(v.X, v.Y, v.Z);
				normals[i] = new Vector3(v.NX, v.NY, v.NZ);
				uvs[i] = new Vector2(v.U, v.V);
			}
			var removed = 0;
			Bounds bounds = default;
			var first = true;
			for (var i = 0; i < part.Indices.Length; i += 3)
			{
				var triangle = i / 3;
				var inBerth = triangle >= 5204 && triangle < 6338;
				for (var j = 0; j < 3; j++)
				{
					var index = part.Indices[i + j];
					var source = part.Vertices[index];
					if (inBerth)
					{
						// Every berth vertex must fall inside the berth box and use slot 0, 2, 4
						// or 10; the accumulated bounds only feed the log line.
						if (source.X < 1.2469f || source.X > 2.2131f ||
							source.Y < 0.3774f || source.Y > 1.1196f ||
							source.Z < -7.9501f || source.Z > -5.6899f ||
							(source.Slot != 4 && source.Slot != 0 && source.Slot != 2 && source.Slot != 10))
							throw new System.IO.InvalidDataException("Cabin berth selection contains unrelated authored geometry");
						var point = vertices[index];
						if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
						else bounds.Encapsulate(point);
					}
					else lists[source.Slot].Add(index);
				}
				if (inBerth) removed++;
			}
			if (removed != RemovedBerthTriangles)
				throw new System.IO.InvalidDataException("Cabin berth triangle count changed");
			// Every vertex gets an opaque white colour.
			var colors = new Color32[vertices.Length];
			for (var i = 0; i < colors.Length; i++)
				colors[i] = new Color32(255, 255, 255, 255);
			var mesh = new Mesh
			{
				name = "MA_Caravan_NoBerth_Interior_LOD" + slot,
				vertices = vertices,
				normals = normals,
				uv = uvs,
				colors32 = colors,
				subMeshCount = 16
			};
			// Per-submesh bounds calculation is skipped, and the bounds are recalculated once
			// after all 16 submeshes are set.
			for (var i = 0; i < 16; i++) mesh.SetTriangles(lists[i], i, false);
			mesh.RecalculateBounds();
			mesh.RecalculateTangents();
			// With -airships-smoke-test on the command line, UploadMeshData(false) keeps the mesh
			// readable on the CPU; otherwise the CPU copy is released.
			var headless = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-airships-smoke-test") >= 0;
			mesh.UploadMeshData(!headless);
			interiors[slot] = mesh;
			// 10698 - 1134 = 9564 rendered triangles; berth vertices stay in the vertex array but
			// nothing references them.
			Plugin.Log.LogInfo("CABIN COMFORT BERTH lod=" + (low ? 1 : 0) + "; sourceTriangles=10698; removedTriangles=" + removed + "; renderedTriangles=9564; remaining source indices preserved; bounds=" + bounds);
			return mesh;
		}

		/// <summary>
		/// Destroys both cached meshes and clears their slots, so the next PrepareInterior rebuilds
		/// them.
		/// </summary>
		internal static void ReleaseCache()
		{
			for (var i = 0; i < interiors.Length; i++)
			{
				if (interiors[i]) Object.Destroy(interiors[i]);
				interiors[i] = null;
			}
		}
	}

	/// <summary>
	/// Applies brazier warmth to the local player standing inside the cabin, with the cabin and
	/// model set by AirshipCabinComfort.Create.
	/// </summary>
	internal sealed class AirshipCabinHeat : MonoBehaviour
	{
		internal AirshipCabinComfort Cabin;
		internal Transform Model;

		/// <summary>
		/// True only while this component is enabled, the flame gate is active in the hierarchy,
		/// and the cabin's view is valid.
		/// </summary>
		internal bool IsOn => enabled && gameObject.activeInHierarchy && Cabin && Cabin.Live;

		internal bool Contains(Vector3 world)
		{
			// Tests the point in model space against a box centred at (0, 1.65, -8), spanning x
			// -2.23 to 2.23, y 0.2 to 3.1 and z -10.85 to -5.15.
			return Model && new Bounds(new Vector3(0, 1.65f, -8), new Vector3(4.46f, 2.9f, 5.7f)).Contains(Model.InverseTransformPoint(world));
		}

		/// <summary>
		/// Every frame, a living local player inside the box who owns their own view is reported as
		/// near fire at the brazier flame's position.
		/// </summary>
		private void Update()
		{
			var player = Player.m_localPlayer;
			if (!IsOn || !player || player.IsDead() || !Contains(player.transform.position))
				return;
			var view = player.GetComponent<ZNetView>();
			if (view && view.IsValid() && view.IsOwner())
				player.OnNearFire(transform.position);
		}
	}
}
