/*
 * Replaces the visible model of a fillet item drop with a mesh-only copy of another item prefab,
 * or restores the native model. Apply is the entry point. It binds per-drop state lazily, copies
 * the source item's attach visual under a hidden holder, and strips every non-visual component. It
 * then parents the copy as the new "attach" child, while the original's renderers are disabled and
 * the original is renamed out of the way. A FilletModelTag on the copy keeps the model name and
 * native flags, so Bind can rebuild state for a drop whose table entry is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FishGrazingAsImGoing;

/// <summary>
/// Marks a copied visual. The arrays keep the original renderers' and LOD groups' native enabled
/// values by index.
/// </summary>
internal sealed class FilletModelTag : MonoBehaviour
{
    public string Model;
    public bool[] NativeRenderers;
    public bool[] NativeLods;
}

internal static class FilletModels
{
    sealed class State
    {
        internal string Model = "FishRaw";
        internal GameObject Original, Current, Source;
        internal Renderer[] Renderers;
        internal LODGroup[] Lods;
        internal bool[] RendererFlags, LodFlags;
    }
    /// <summary>
    /// Weak keys let a drop's state disappear with the drop. Reset replaces the table rather than
    /// clearing it.
    /// </summary>
    static ConditionalWeakTable<ItemDrop, State> states = new ConditionalWeakTable<ItemDrop, State>();
    const string OriginalName = "__dbff_original_model";
    /// <summary>
    /// Inactive, hidden holder that is kept across scene loads, so copies neither run nor show
    /// while they are being stripped.
    /// </summary>
    static GameObject scratch;
    /// <summary>
    /// Each key pairs a reason with a name, so every distinct warning prints once until Reset.
    /// </summary>
    static readonly HashSet<string> warnings = new HashSet<string>(StringComparer.Ordinal);
    static bool VisualComponent(Component component) => component is Transform || component is MeshFilter ||
        component is MeshRenderer || component is SkinnedMeshRenderer || component is LODGroup || component is Animator;
    /// <summary>
    /// Looks first for the renamed original and falls back to "attach". When a tagged copy is the
    /// current attach, its saved model and native flags are reused instead of reading renderers
    /// that are already disabled. Returns null without storing anything when neither child exists.
    /// </summary>
    static State Bind(ItemDrop drop)
    {
        Transform root = drop.transform, original = root.Find(OriginalName), active = root.Find("attach");
        if (original == null) original = active;
        if (original == null) return null;
        var tag = active?.GetComponent<FilletModelTag>();
        State state = new State { Original = original.gameObject, Current = tag != null ? active.gameObject : null };
        state.Renderers = original.GetComponentsInChildren<Renderer>(true);
        state.Lods = original.GetComponentsInChildren<LODGroup>(true);
        state.Model = tag?.Model ?? "FishRaw";
        state.RendererFlags = tag?.NativeRenderers ?? state.Renderers.Select(r => r.enabled).ToArray();
        state.LodFlags = tag?.NativeLods ?? state.Lods.Select(l => l.enabled).ToArray();
        states.Add(drop, state);
        return state;
    }
    /// <summary>
    /// Showing restores each renderer and LOD group to its saved native state rather than forcing
    /// it on; an index beyond the saved flags counts as off. The rename keeps Find("attach")
    /// pointing at the copy while the original is hidden.
    /// </summary>
    static void OriginalVisibility(State state, bool visible)
    {
        for (int i = 0; i < state.Renderers.Length; i++)
            if (state.Renderers[i] != null) state.Renderers[i].enabled = visible && i < state.RendererFlags.Length && state.RendererFlags[i];
        for (int i = 0; i < state.Lods.Length; i++)
            if (state.Lods[i] != null) state.Lods[i].enabled = visible && i < state.LodFlags.Length && state.LodFlags[i];
        state.Original.name = visible ? "attach" : OriginalName;
    }
    /// <summary>
    /// The object is renamed and deactivated first because Destroy only takes effect at the end of
    /// the frame, and until then Find("attach") could still return it.
    /// </summary>
    static void Retire(GameObject visual)
    {
        if (visual == null) return;
        visual.name = "__dbff_retired_model";
        visual.SetActive(false);
        UnityEngine.Object.Destroy(visual);
    }
    /// <summary>
    /// Copies the source's attach child if it has one, otherwise the whole prefab. It removes
    /// behaviours other than network views, then network views, then particle systems matched by
    /// type name, then anything outside the visual set. If a non-visual component survives or no
    /// mesh renderer remains, the copy is destroyed and the error is rethrown.
    /// </summary>
    static GameObject CopyVisual(GameObject source)
    {
        if (scratch == null)
        {
            scratch = new GameObject("FieldFilleting_ModelCopies");
            scratch.SetActive(false);
            scratch.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(scratch);
        }
        Transform attach = source.transform.Find("attach");
        var copy = UnityEngine.Object.Instantiate(attach != null ? attach.gameObject : source, scratch.transform, false);
        try
        {
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(behaviour is ZNetView)) UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var view in copy.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(view);
            var components = copy.GetComponentsInChildren<Component>(true);
            foreach (var component in components)
                if (component != null && component.GetType().Name == "ParticleSystem") UnityEngine.Object.DestroyImmediate(component);
            foreach (var component in components)
                if (component != null && !VisualComponent(component)) UnityEngine.Object.DestroyImmediate(component);
            if (copy.GetComponentsInChildren<Component>(true).Any(c => !VisualComponent(c)) ||
                !copy.GetComponentsInChildren<Renderer>(true).Any(r => r is MeshRenderer || r is SkinnedMeshRenderer))
                throw new System.InvalidOperationException("The requested item has no usable mesh-only model.");
            return copy;
        }
        catch
        {
            UnityEngine.Object.Destroy(copy);
            throw;
        }
    }
    internal static void Apply(ItemDrop drop, string model, ObjectDB database)
    {
        // Does nothing without a graphics device or on a dedicated server.
        if (drop == null || database == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
            ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        model = string.IsNullOrWhiteSpace(model) ? "FishRaw" : model;
        State state;
        if (!states.TryGetValue(drop, out state)) state = Bind(drop);
        if (state == null)
        {
            if (model != "FishRaw" && warnings.Add("attach:" + drop.m_itemData.m_shared.m_name))
                Plugin.Warn("Fillet useModel could not find its native attach visual; retaining Raw Fish.");
            return;
        }
        GameObject prefab = null;
        if (model != "FishRaw")
        {
            // Names with either fillet prefix are never used as sources, so they fall back to Raw
            // Fish just like unknown names.
            prefab = model.StartsWith(FilletApi.PrefabPrefix, System.StringComparison.Ordinal) ||
                     model.StartsWith(FilletApi.LegacyPrefabPrefix, System.StringComparison.Ordinal)
                ? null
                : database.GetItemPrefab(model);
            if (prefab?.GetComponent<ItemDrop>() == null)
            {
                if (warnings.Add("missing:" + model))
                    Plugin.Warn($"Fillet useModel item '{model}' is unavailable; using Raw Fish. Choose an existing non-fillet item prefab name.");
                model = "FishRaw";
                prefab = null;
            }
        }
        // Skips work when the model is unchanged and the source matches or is null, or when a
        // rebound state already shows a copy whose source is unknown. The source is recorded for
        // later comparisons.
        if (state.Model == model && (prefab == null || state.Source == prefab ||
            state.Current != null && state.Source == null)) { state.Source = prefab; return; }
        if (model == "FishRaw")
        {
            Retire(state.Current);
            state.Current = null;
            OriginalVisibility(state, true);
            state.Model = model;
            state.Source = null;
            return;
        }
        // The previous copy is retired only after the new one is built. A failure goes to the
        // catch, which restores the native model instead.
        GameObject visual = null;
        try
        {
            visual = CopyVisual(prefab);
            var tag = visual.AddComponent<FilletModelTag>();
            tag.Model = model;
            tag.NativeRenderers = state.RendererFlags;
            tag.NativeLods = state.LodFlags;
            Retire(state.Current);
            OriginalVisibility(state, false);
            visual.name = "attach";
            visual.transform.SetParent(drop.transform, false);
            visual.SetActive(true);
            state.Current = visual;
            state.Model = model;
            state.Source = prefab;
        }
        catch (System.Exception ex)
        {
            if (visual != null) UnityEngine.Object.Destroy(visual);
            Retire(state.Current);
            state.Current = null;
            OriginalVisibility(state, true);
            state.Model = "FishRaw";
            state.Source = null;
            if (warnings.Add("failed:" + model))
                Plugin.Warn($"Fillet useModel '{model}' could not be copied; using Raw Fish. {ex.Message}");
        }
    }
    internal static void Reset()
    {
        // Copies already attached to drops stay in place. Bind recognises them again through their
        // FilletModelTag.
        states = new ConditionalWeakTable<ItemDrop, State>();
        warnings.Clear();
        if (scratch != null) UnityEngine.Object.Destroy(scratch);
        scratch = null;
    }
}
