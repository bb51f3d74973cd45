/*
 * xUnit tests that drive PropertyBlockGroup, GIManager and GIRendererListener on the in-memory
 * engine, sending Start, LateUpdate and visibility messages by hand. Helpers build renderers whose
 * material i holds _Gloss i + 1, so a read of 1, 2 or 3 shows a fall back to the shared material
 * rather than an override. StartCorrection swaps in a fresh Dynamic Lighting manager, and that
 * manager decides whether group changes reach the renderer at once or only at LateUpdate. Pushed
 * reads what a renderer slot really holds. Objects pile up in the shared scene across tests, so
 * each test makes its own renderers and resets the manager where timing matters.
 */
using System.Collections.Generic;
using AlpacaIT.DynamicLighting;
using RalvoNo;
using RalvoNo.Rendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;

// One class, so the tests never race on the stand-in's static state (manager, active scene).
public class ScriptTests
{
    static readonly int Gloss = Shader.PropertyToID("_Gloss"), Tex = Shader.PropertyToID("_Tex"), Tint = Shader.PropertyToID("_Tint"), Rim = Shader.PropertyToID("_Rim");
    /// <summary>
    /// _Tint and _Rim both carry MainColor, so the main-colour lookup has to take the first flagged
    /// property, _Tint.
    /// </summary>
    static readonly Shader Lit = new Shader("Lit", ("_Gloss", ShaderPropertyFlags.None), ("_Tex", ShaderPropertyFlags.MainTexture), ("_Tint", ShaderPropertyFlags.MainColor), ("_Rim", ShaderPropertyFlags.MainColor));
    static readonly Color Red = new Color(1, 0, 0);

    static Material NewMaterial(float gloss)
    {
        var material = new Material(Lit);
        material.SetFloat(Gloss, gloss);
        return material;
    }

    /// <summary>
    /// Material i gets _Gloss i + 1: material 0 reads 1, material 1 reads 2 and material 2 reads 3.
    /// Passing go puts several renderers on one object.
    /// </summary>
    static Renderer NewRenderer(int materialCount, GameObject go = null)
    {
        var renderer = (go ?? new GameObject("R")).AddComponent<Renderer>();
        var materials = new Material[materialCount];
        for (int i = 0; i < materialCount; i++)
        {
            materials[i] = NewMaterial(i + 1);
        }
        renderer.sharedMaterials = materials;
        return renderer;
    }

    /// <summary>A fresh Dynamic Lighting manager, its start correction run or not.</summary>
    static void StartCorrection(bool ran)
    {
        // DestroyImmediate drops the current manager's object from its scene, so the next Instance
        // finds none and creates a fresh one; its RanStartCorrection stays false until Start is
        // sent to it.
        Object.DestroyImmediate(DynamicLightManager.Instance.gameObject);
        if (ran)
        {
            DynamicLightManager.Instance.gameObject.SendMessage("Start");
        }
    }

    /// <summary>
    /// Reads the renderer's own slot rather than the group, so it shows only what has been pushed;
    /// a slot never pushed gives an empty block.
    /// </summary>
    static MaterialPropertyBlock Pushed(Renderer renderer, int materialIndex)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block, materialIndex);
        return block;
    }

    [Fact]
    public void GetOrCreate_KeepsOneGroupPerRenderer()
    {
        var go = new GameObject("Two renderers");
        var first = NewRenderer(1, go);
        var second = NewRenderer(1, go);
        Assert.False(PropertyBlockGroup.TryGet(first, out _));

        var group = PropertyBlockGroup.GetOrCreate(first);
        Assert.Same(group, PropertyBlockGroup.GetOrCreate(first));
        Assert.Equal(HideFlags.DontSave, group.hideFlags);
        // Groups belong to a renderer, not to a GameObject: the second renderer on the same object
        // still has none.
        Assert.False(PropertyBlockGroup.TryGet(second, out _));

        var other = PropertyBlockGroup.GetOrCreate(second);
        Assert.NotSame(group, other);
        Assert.True(PropertyBlockGroup.TryGet(second, out var found));
        Assert.Same(other, found);
    }

    [Fact]
    public void Overrides_ArePerMaterialAndFallBackToTheSharedMaterial()
    {
        // Overrides that the renderer already holds are read back when the group is made.
        var renderer = NewRenderer(2);
        var held = new MaterialPropertyBlock();
        held.SetFloatArray(Rim, new[] { 3f });
        held.SetMatrixArray(Tex, new[] { new Matrix4x4() });
        renderer.SetPropertyBlock(held, 0);
        var group = PropertyBlockGroup.GetOrCreate(renderer);
        // The group picks up the float array that the renderer already held when the group was
        // made.
        Assert.Equal(new[] { 3f }, group.GetFloatArray(Rim, 0));
        var floats = new List<float>();
        group.GetFloatArray(Rim, 0, floats);
        Assert.Equal(new[] { 3f }, floats);
        var matrices = new List<Matrix4x4>();
        group.GetMatrixArray(Tex, 0, matrices);
        Assert.Equal(group.GetMatrixArray(Tex, 0), matrices);
        Assert.Single(matrices);
        // Clearing drops the held arrays too, so later fallbacks come only from the shared
        // material.
        group.Clear(0);

        var texture = new Texture();
        var matrix = new Matrix4x4(default, default, default, new Vector4(1, 2, 3, 1));
        group.SetFloat(Gloss, 0, 9);
        group.SetColor(Tint, 0, Red);
        // _Tint holds a colour on material 0 and a vector on material 1, so each slot keeps its
        // own values, and the kind of value may differ between slots.
        group.SetVector(Tint, 1, new Vector4(1, 2, 3, 4));
        group.SetMatrix(Gloss, 1, matrix);
        group.SetInteger(Tex, 0, 7);
        group.SetTexture(Tex, 1, texture);
        group.SetVectorArray(Rim, 1, new[] { new Vector4(5, 0, 0, 0) });

        Assert.Equal(9, group.GetFloat(Gloss, 0));
        Assert.Equal(Red, group.GetColor(Tint, 0));
        Assert.Equal(new Vector4(1, 2, 3, 4), group.GetVector(Tint, 1));
        Assert.Equal(matrix, group.GetMatrix(Gloss, 1));
        Assert.Equal(7, group.GetInteger(Tex, 0));
        Assert.Same(texture, group.GetTexture(Tex, 1));
        var list = new List<Vector4>();
        group.GetVectorArray(Rim, 1, list);
        Assert.Equal(new[] { new Vector4(5, 0, 0, 0) }, list);
        Assert.Equal(list, group.GetVectorArray(Rim, 1));

        // Material 1 has no _Gloss override, so both the float read and the int read fall back to
        // its shared material's 2.
        Assert.Equal(2, group.GetFloat(Gloss, 1));
        Assert.Equal(2, group.GetInt(Gloss, 1));
        // Material 0's _Tex holds an integer, not a texture, and its shared material sets no
        // texture, so the texture read gives null.
        Assert.Null(group.GetTexture(Tex, 0));
        Assert.True(group.HasProperty(Gloss, 0));
        Assert.False(group.HasProperty(Shader.PropertyToID("_Unknown"), 0));

        group.Clear(0);
        // After Clear(0), _Gloss reads 1 from the shared material. _Tint, which that material
        // never set, reads the default colour.
        Assert.Equal(1, group.GetFloat(Gloss, 0));
        Assert.Equal(default, group.GetColor(Tint, 0));
    }

    [Fact]
    public void SettersWithoutIndex_WriteEveryBlockUpToTheSmallerCount()
    {
        var renderer = NewRenderer(2);
        var group = PropertyBlockGroup.GetOrCreate(renderer);
        var texture = new Texture();
        // A third material added past the group: there is no block for it.
        renderer.sharedMaterials = new[] { NewMaterial(1), NewMaterial(2), NewMaterial(3) };
        int vector = Shader.PropertyToID("_Vector"), integer = Shader.PropertyToID("_Integer");
        group.SetFloat(Gloss, 9);
        group.SetColor(Tint, Red);
        group.SetVector(vector, new Vector4(1, 1, 1, 1));
        group.SetInteger(integer, 4);
        group.SetTexture(Tex, texture);
        group.SetVectorArray(Rim, new[] { new Vector4(2, 2, 2, 2) });

        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(9, group.GetFloat(Gloss, i));
            Assert.Equal(Red, group.GetColor(Tint, i));
            Assert.Equal(new Vector4(1, 1, 1, 1), group.GetVector(vector, i));
            Assert.Equal(4, group.GetInteger(integer, i));
            Assert.Same(texture, group.GetTexture(Tex, i));
            Assert.Equal(new[] { new Vector4(2, 2, 2, 2) }, group.GetVectorArray(Rim, i));
        }
        // MaterialCount follows the renderer's three materials, even though the setters above
        // reached only two blocks.
        Assert.Equal(3, group.MaterialCount);
    }

    [Fact]
    public void Changes_ReachTheRendererAtOnceBeforeStartCorrectionThenAtLateUpdate()
    {
        // The manager's start correction has not run, so the group pushes each change to the
        // renderer at once.
        StartCorrection(false);
        var renderer = NewRenderer(1);
        var group = PropertyBlockGroup.GetOrCreate(renderer);
        group.SetFloat(Gloss, 0, 5);
        Assert.Equal(5, Pushed(renderer, 0).GetFloat(Gloss));

        // Once the correction has run, changes wait: the renderer keeps 5 until the next
        // LateUpdate pushes 6.
        StartCorrection(true);
        group.SetFloat(Gloss, 0, 6);
        Assert.Equal(5, Pushed(renderer, 0).GetFloat(Gloss));
        renderer.gameObject.SendMessage("LateUpdate");
        Assert.Equal(6, Pushed(renderer, 0).GetFloat(Gloss));
        Assert.True(group.enabled);
        // A LateUpdate with nothing pending switches the group off.
        renderer.gameObject.SendMessage("LateUpdate");
        Assert.False(group.enabled);

        // Enabled again by SetDirty: the pending value must not be read back over.
        group.SetFloat(Gloss, 0, 7);
        Assert.True(group.enabled);
        Assert.Equal(7, group.GetFloat(Gloss, 0));
        renderer.gameObject.SendMessage("LateUpdate");
        Assert.Equal(7, Pushed(renderer, 0).GetFloat(Gloss));
    }

    [Fact]
    public void MainTextureAndColor_FollowTheFirstFlaggedProperty()
    {
        // _Rim is flagged MainColor too, but it comes after _Tint, so _Tint wins.
        Assert.Equal(Tint, Lit.GetFirstPropertyNameIdByAttribute(ShaderPropertyFlags.MainColor));
        Assert.Equal("_Tex", Lit.GetFirstPropertyNameByAttribute(ShaderPropertyFlags.MainTexture));
        var plain = new Shader("Plain", ("_Gloss", ShaderPropertyFlags.None));
        // With no flagged property, the id lookup gives -1 and the name lookup gives null.
        Assert.Equal(-1, plain.GetFirstPropertyNameIdByAttribute(ShaderPropertyFlags.MainColor));
        Assert.Null(plain.GetFirstPropertyNameByAttribute(ShaderPropertyFlags.MainTexture));

        var group = PropertyBlockGroup.GetOrCreate(NewRenderer(1));
        var texture = new Texture();
        group.SetMainColor(0, Red);
        group.SetMainTexture(0, texture);
        Assert.Equal(Red, group.GetColor(Tint, 0));
        Assert.Equal(Red, group.GetMainColor(0));
        Assert.Same(texture, group.GetTexture(Tex, 0));
        Assert.Same(texture, group.GetMainTexture(0));
    }

    [Fact]
    public void Materials_AreSwappedGrownAndKeyworded()
    {
        StartCorrection(false);
        var renderer = NewRenderer(2);
        var group = PropertyBlockGroup.GetOrCreate(renderer);
        group.SetFloat(Gloss, 0, 9);

        var swapped = NewMaterial(5);
        // Slot 1 had no _Gloss override, so it now reads 5 from the swapped-in material.
        group.SetMaterial(1, swapped);
        Assert.Same(swapped, renderer.sharedMaterials[1]);
        Assert.Equal(5, group.GetFloat(Gloss, 1));

        var materials = new[] { NewMaterial(1), swapped, NewMaterial(3) };
        group.SetMaterials(materials);
        Assert.Equal(3, group.MaterialCount);
        // The override on slot 0 survives SetMaterials, while the new slot 2 reads 3 from its own
        // material.
        Assert.Equal(9, group.GetFloat(Gloss, 0));
        Assert.Equal(3, group.GetFloat(Gloss, 2));

        group.SetKeyword("_GLOW", true);
        Assert.All(materials, m => Assert.True(m.IsKeywordEnabled("_GLOW")));
        group.SetKeyword("_GLOW", false);
        Assert.All(materials, m => Assert.False(m.IsKeywordEnabled("_GLOW")));
    }

    [Fact]
    public void ProbeData_IndexedReachesOneBlockUnindexedReachesEvery()
    {
        StartCorrection(false);
        var renderer = NewRenderer(2);
        var group = PropertyBlockGroup.GetOrCreate(renderer);
        var probes = new SphericalHarmonicsL2[3];
        for (int i = 0; i < 3; i++)
        {
            // Each indexer write clones the coefficients, so every element keeps its own value: 1,
            // 2 and 3 at [0, 0].
            probes[i][0, 0] = i + 1;
        }
        var occlusion = new List<Vector4> { new Vector4(1, 0, 0, 0), new Vector4(2, 0, 0, 0) };

        // An index reaches one block. SH data goes to slot 0 only, and one occlusion vector, taken
        // from source index 1, lands at index 0 of slot 1.
        group.CopySHCoefficientArraysFrom(0, probes);
        group.CopyProbeOcclusionArrayFrom(1, occlusion, 1, 0, 1);
        Assert.Equal(probes, Pushed(renderer, 0).GetSHCoefficients());
        Assert.Null(Pushed(renderer, 1).GetSHCoefficients());
        Assert.Equal(new[] { occlusion[1] }, Pushed(renderer, 1).GetVectorArray(MaterialPropertyBlock.ProbesOcclusionID));

        // With no material index, every block gets the copy: probes[2] goes to index 0, so slot
        // 0's [p0, p1, p2] becomes [p2, p1, p2] and slot 1's missing array becomes [p2].
        group.CopySHCoefficientArraysFrom(probes, 2, 0, 1);
        Assert.Equal(new[] { probes[2], probes[1], probes[2] }, Pushed(renderer, 0).GetSHCoefficients());
        Assert.Equal(new[] { probes[2] }, Pushed(renderer, 1).GetSHCoefficients());

        // With no blocks the copy returns before marking dirty, so the group stays disabled.
        StartCorrection(true);
        var empty = PropertyBlockGroup.GetOrCreate(NewRenderer(0));
        // Two LateUpdates bring the group to its disabled state, as in the timing test above.
        empty.gameObject.SendMessage("LateUpdate");
        empty.gameObject.SendMessage("LateUpdate");
        empty.CopySHCoefficientArraysFrom(probes, 0, 0, 1);
        Assert.False(empty.enabled);
    }

    [Fact]
    public void Start_SetsUpAStaticallyBatchedRendererAgain()
    {
        StartCorrection(false);
        var renderer = NewRenderer(1);
        var group = PropertyBlockGroup.GetOrCreate(renderer);
        var block = new MaterialPropertyBlock();
        block.SetFloat(Gloss, 8);
        // This block is set on the renderer directly, after the group was made, not through the
        // group.
        renderer.SetPropertyBlock(block, 0);

        renderer.gameObject.SendMessage("Start");
        // For a renderer outside a static batch, Start leaves the group as it was, so it still
        // reads the shared material's 1.
        Assert.Equal(1, group.GetFloat(Gloss, 0));

        renderer.SetPropertyBlock(block, 0);
        renderer.isPartOfStaticBatch = true;
        renderer.gameObject.SendMessage("Start");
        // For a statically batched renderer, Start reads the renderer's blocks again and picks up
        // 8.
        Assert.Equal(8, group.GetFloat(Gloss, 0));
    }

    [Fact]
    public void TryGetForScene_FindsAManagerOnAnInactiveChild()
    {
        var root = new GameObject("Root");
        var child = new GameObject("Child");
        child.transform.parent = root.transform;
        child.SetActive(false);
        var manager = child.AddComponent<GIManager>();
        var scene = SceneManager.CreateScene("Lit");
        // Only the root moves, so finding the manager means walking down from the scene's roots
        // into the inactive child.
        SceneManager.MoveGameObjectToScene(root, scene);

        Assert.True(GIManager.TryGetForScene(scene, out var found));
        Assert.Same(manager, found);
        // A scene with no objects gives false and a null manager.
        Assert.False(GIManager.TryGetForScene(SceneManager.CreateScene("Empty"), out found));
        Assert.Null(found);
    }

    [Fact]
    public void RendererListener_TracksVisibility()
    {
        var renderer = NewRenderer(1);
        renderer.isVisible = true;
        var listener = renderer.gameObject.AddComponent<GIRendererListener>();
        // On Start the listener takes the renderer's isVisible, which was set to true above.
        renderer.gameObject.SendMessage("Start");
        Assert.True(listener.IsVisible);
        renderer.gameObject.SendMessage("OnBecameInvisible");
        Assert.False(listener.IsVisible);
        renderer.gameObject.SendMessage("OnBecameVisible");
        Assert.True(listener.IsVisible);

        // With no renderer on its object, the listener is still not visible after Start.
        var alone = new GameObject("No renderer").AddComponent<GIRendererListener>();
        alone.gameObject.SendMessage("Start");
        Assert.False(alone.IsVisible);
    }
}
