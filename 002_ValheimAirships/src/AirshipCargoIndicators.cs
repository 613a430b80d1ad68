/*
 * Shows up to eight crate decorations on the airship model in proportion to how full the cargo
 * container is. Create builds each node once, hidden and with its collider off, using the first
 * native prefab found for each lane. Refresh runs on creation and then at most every quarter
 * second from Update. It computes FillRatio and activates the first VisibleCount nodes.
 */
using UnityEngine;

namespace ValheimAirships;

// Eight native decorations mirror the cargo fill: two lanes per side, lower
// tier first. Colliders follow visibility.
internal sealed class AirshipCargoIndicators : MonoBehaviour
{
    internal const int Capacity = 8;
    private readonly Transform[] nodes = new Transform[Capacity];
    private readonly Collider[] colliders = new Collider[Capacity];
    private Container? cargo;
    private ZNetView? view;
    private Transform? root;
    private float next;

    /// <summary>
    /// Returns a copy so callers cannot replace entries in the internal array.
    /// </summary>
    internal Transform[] Nodes => (Transform[])nodes.Clone();
    internal float FillRatio { get; private set; }
    internal int VisibleCount { get; private set; }

    internal static AirshipCargoIndicators Create(Transform model, Transform root, PrototypeVisualResources owner)
    {
        var indicator = model.gameObject.AddComponent<AirshipCargoIndicators>();
        indicator.root = root;
        indicator.cargo = root.GetComponentInChildren<Container>(true);
        indicator.view = root.GetComponent<ZNetView>();

        // Resolve the first available native prefab for each lane; every
        // indicator gets a BoxCollider sized to its mesh bounds.
        var primary = First("CargoCrate", "dvergrprops_crate", "piece_chest_wood");
        var secondary = First("piece_chest_barrel", "dvergrprops_barrel", "piece_chest_wood");
        var tertiary = First("piece_chest_wood");
        Vector3[] boxed =
        {
            new(2.15f, 0.109f, 9.10f),
            new(-2.15f, 0.109f, 9.90f),
            new(2.10f, 0.109f, 10.65f),
            new(-1.40f, 0.109f, 11.10f)
        };
        // The lower tier uses a prefab per lane, and every upper indicator uses the primary one.
        var bottom = new[] { primary, primary, secondary, tertiary };
        var stacked = new float[4];
        for (var i = 0; i < Capacity; i++)
        {
            // Indices 0 to 3 form the lower tier and 4 to 7 stack on the same lanes. Each lower
            // height is therefore stored in stacked before the upper node on that lane reads it.
            var lane = i % 4;
            var upper = i >= 4;
            var name = upper ? primary : bottom[lane];
            var local = boxed[lane];
            // Raises the upper crate by the lower crate's scaled height, less a small overlap.
            if (upper) local.y += stacked[lane] - 0.012f;
            var node = new GameObject("MA_CargoIndicator" + i).transform;
            node.SetParent(model, false);
            node.localPosition = local;
            var visual = AirshipNativeDecor.Copy(node, owner, name, "Native_" + name, Vector3.zero,
                Quaternion.identity, 1f);
            if (!visual) throw new System.InvalidOperationException("Cargo indicator native prefab unavailable: " + name);
            var bounds = AirshipAnimalCages.LocalMeshBounds(visual!);
            var targetWidth = lane == 3 ? 1.15f : 1f;
            var targetHeight = upper ? 0.85f : 1.1f;
            // Applies a uniform scale that fits the mesh within width 1 (1.15 on lane 3), height
            // 1.1 below or 0.85 above, and depth 1. For example, a 2 by 1 by 2 mesh on a lower
            // lane gets min(0.5, 1.1, 0.5) = 0.5.
            var scale = Mathf.Min(targetWidth / bounds.size.x, Mathf.Min(targetHeight / bounds.size.y, 1f / bounds.size.z));
            visual!.localScale = Vector3.one * scale;
            // Centres the mesh on the node in x and z and puts its base just below the node
            // origin.
            visual.localPosition = new Vector3(-bounds.center.x * scale,
                -bounds.min.y * scale - 0.008f, -bounds.center.z * scale);
            if (!upper) stacked[lane] = bounds.size.y * scale;

            // Measured across the whole node after scaling, so the collider matches the visible
            // crate.
            var box = AirshipAnimalCages.LocalMeshBounds(node);
            node.gameObject.layer = LayerMask.NameToLayer("piece");
            var collider = node.gameObject.AddComponent<BoxCollider>();
            collider.center = box.center;
            collider.size = box.size;
            collider.enabled = false;
            node.gameObject.AddComponent<AirshipCargoHatch>();
            indicator.nodes[i] = node;
            indicator.colliders[i] = collider;
            node.gameObject.SetActive(false);
            Plugin.Log.LogInfo("CARGO INDICATOR source=" + name + "; index=" + i +
                "; modelFeet=" + local + "; size=" + box.size);
        }
        indicator.Refresh();
        return indicator;
    }

    /// <summary>
    /// Returns the first name the Jotunn prefab manager resolves. If none resolves, it throws,
    /// which aborts Create.
    /// </summary>
    private static string First(params string[] names)
    {
        foreach (var name in names) if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(name)) return name;
        throw new System.InvalidOperationException("Native cargo decoration unavailable: " + string.Join(",", names));
    }

    private void Update()
    {
        if (Time.time < next) return;
        next = Time.time + 0.25f;
        Refresh();
    }

    internal void Refresh()
    {
        var inventory = cargo ? cargo!.GetInventory() : null;
        var active = view && view!.IsValid() && inventory != null;
        FillRatio = 0f;
        if (active && inventory!.NrOfItems() > 0)
        {
            var definition = AirshipDefinition.For(root!.gameObject);
            // The larger of slot and payload fractions is the fill metric.
            var slotRatio = (float)inventory.NrOfItems() / definition.CargoSlots;
            // The payload limit is floored at 1 to avoid dividing by zero. For example, 5 items in
            // 20 slots gives 0.25 and a weight of 300 against a limit of 400 gives 0.75, so
            // FillRatio is 0.75.
            var weightRatio = inventory.GetTotalWeight() / Mathf.Max(1f, (float)definition.Spec.PayloadLimit);
            FillRatio = Mathf.Clamp01(Mathf.Max(slotRatio, weightRatio));
        }
        // Rounded up, so any cargo shows at least one crate: 0.75 of 8 shows 6, and 0.3 shows
        // ceil(2.4) = 3. The count is zero when the view or inventory is invalid, or when the
        // setting is off or missing.
        var visible = active && Plugin.ShowCargoIndicators != null && Plugin.ShowCargoIndicators.Value
            ? Mathf.CeilToInt(FillRatio * Capacity)
            : 0;
        VisibleCount = visible;
        for (var i = 0; i < nodes.Length; i++)
        {
            if (!nodes[i]) continue;
            var want = i < visible;
            if (nodes[i].gameObject.activeSelf != want) nodes[i].gameObject.SetActive(want);
            // Hidden indicators offer neither prompts nor hover text.
            colliders[i].enabled = active && want;
        }
    }
}
