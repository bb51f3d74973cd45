/*
 * Keeps one MaterialPropertyBlock per material slot of a renderer, caches the renderer's shared
 * materials alongside them, and batches writes so the renderer receives them once per frame.
 * GetOrCreate adds a group and binds it to a renderer, and Initialize then reads the current
 * shared materials and per-slot blocks back from that renderer. Setters edit the cached blocks and
 * call SetDirty. SetDirty either pushes to the renderer at once or, once the dynamic lighting
 * manager reports RanStartCorrection, flags the group and enables it so LateUpdate does the push.
 * Getters answer from the block first and fall back to the cached material.
 */
using AlpacaIT.DynamicLighting;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalvoNo.Rendering
{
    [ExecuteAlways, AddComponentMenu("")]
    public sealed class PropertyBlockGroup : MonoBehaviour
    {
        /// <summary>
        /// Binds Renderer's non-public GetMaterialCount to a delegate once, when the type is first
        /// used, so MaterialCount calls it directly instead of going through reflection each time.
        /// </summary>
        private static readonly Func<Renderer, int> GetMaterialCount = (Func<Renderer, int>)typeof(Renderer)
            .GetMethod("GetMaterialCount", BindingFlags.Instance | BindingFlags.NonPublic)
            .CreateDelegate(typeof(Func<Renderer, int>));

        /// <summary>
        /// Set by SetDirty after RanStartCorrection; LateUpdate pushes the blocks and clears it.
        /// </summary>
        private bool m_Dirty;
        /// <summary>
        /// Cached copy of the renderer's shared materials, refilled by InitializeMaterials; the
        /// indexed getters and SetMaterial read it, so it must hold the slot being accessed.
        /// </summary>
        private readonly List<Material> m_Materials = new List<Material>();
        /// <summary>
        /// One block per slot. This list only grows, so after a renderer loses materials it can be
        /// longer than MaterialCount, and loops stop at the smaller of the two. Example: with 3
        /// blocks and 2 materials, only slots 0 and 1 are pushed.
        /// </summary>
        private readonly List<MaterialPropertyBlock> m_Blocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Guards OnEnable so that re-enabling by SetDirty does not reinitialize and overwrite
        /// local block edits.
        /// </summary>
        private bool m_Initialized;
        private Renderer m_Renderer;
        
        public Renderer Renderer => m_Renderer;
        /// <summary>
        /// Read from the renderer on each access, not taken from m_Materials.
        /// </summary>
        public int MaterialCount => GetMaterialCount(m_Renderer);

        /// <summary>
        /// Shared scratch list reused by TryGet to avoid allocating; it is cleared before each
        /// return so it keeps no references between calls.
        /// </summary>
        private static readonly List<PropertyBlockGroup> s_Components = new List<PropertyBlockGroup>();
        
        public static bool TryGet(Renderer renderer, out PropertyBlockGroup group)
        {
            // The fast path checks only the first group on the object; the scan below covers the
            // case where that group is bound to a different renderer.
            if (renderer.TryGetComponent(out group) && group.m_Renderer == renderer)
            {
                return true;
            }
            
            renderer.GetComponents(s_Components);
            for (int i = 0, count = s_Components.Count; i < count; i++)
            {
                if (s_Components[i].m_Renderer == renderer)
                {
                    group = s_Components[i];
                    s_Components.Clear();
                    return true;
                }
            }

            group = null;
            s_Components.Clear();
            return false;
        }

        private void Start()
        {
            // Static-batched renderers re-read their shared materials and blocks at Start and are
            // marked dirty, so the blocks are pushed again.
            if (m_Renderer != null && m_Renderer.isPartOfStaticBatch)
            {
                InitializeMaterials();
                return;
            }
        }

        /// <summary>
        /// Returns the existing group for this renderer, or adds one to the renderer's own
        /// GameObject.
        /// </summary>
        public static PropertyBlockGroup GetOrCreate(Renderer renderer)
        {
            if (TryGet(renderer, out var group))
            {
                return group;
            }

            // AddComponent runs OnEnable immediately, while m_Renderer is still null, so OnEnable
            // does nothing and Initialize below performs the setup.
            group = renderer.gameObject.AddComponent<PropertyBlockGroup>();
            // DontSave keeps the group out of saved scenes and builds, so a freshly loaded scene
            // does not contain it until GetOrCreate adds one.
            group.hideFlags = HideFlags.DontSave;
            group.Initialize(renderer);
            return group;
        }

        private void OnEnable()
        {
            // Already bound: re-enabling from SetDirty must not rerun Initialize, which would
            // replace unpushed block edits with the renderer's values.
            if (m_Initialized)
            {
                return;
            }

            if (m_Renderer != null)
            {
                Initialize(m_Renderer);
            }
        }

        /// <summary>
        /// Pushes pending blocks once. On the next frame with nothing pending it disables itself,
        /// so the group costs no LateUpdate until SetDirty enables it again.
        /// </summary>
        private void LateUpdate()
        {
            if (m_Dirty && m_Renderer != null)
            {
                SetPropertyBlocks();
                m_Dirty = false;
            }
            else
            {
                enabled = false;
            }
        }
        
        /// <summary>
        /// Reads the shared materials and any existing per-slot blocks from the renderer, grows
        /// m_Blocks to the slot count, and marks dirty so the blocks are pushed back.
        /// </summary>
        private void InitializeMaterials()
        {
            // Initialize the property blocks array
            m_Renderer.GetSharedMaterials(m_Materials);
            int count = MaterialCount;
            // Raises the capacity up front so the loop below adds blocks without repeated list
            // growth.
            if (m_Blocks.Capacity < count)
            {
                m_Blocks.Capacity = count;
            }

            // Starts at the current count so existing blocks, and their state, are kept; only
            // slots that lack a block get a new one.
            for (int i = m_Blocks.Count; i < count; i++)
            {
                m_Blocks.Add(new MaterialPropertyBlock());
            }
            // Overwrites each local block with what the renderer currently holds for that slot, so
            // overrides already on the renderer are kept.
            GetPropertyBlocks();
            SetDirty();
        }
        
        private void GetPropertyBlocks()
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                m_Renderer.GetPropertyBlock(m_Blocks[i], i);
            }
        }

        private void SetPropertyBlocks()
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                m_Renderer.SetPropertyBlock(m_Blocks[i], i);
            }
        }

        /// <summary>
        /// Scans the shader on every call to find the property flagged as main texture, then reads
        /// it through GetTexture, which checks the block first.
        /// </summary>
        public Texture GetMainTexture(int materialIndex)
        {
            int id = m_Materials[materialIndex].shader.GetFirstPropertyNameIdByAttribute(ShaderPropertyFlags.MainTexture);
            return GetTexture(id, materialIndex);
        }

        public void SetMainTexture(int materialIndex, Texture value)
        {
            int id = m_Materials[materialIndex].shader.GetFirstPropertyNameIdByAttribute(ShaderPropertyFlags.MainTexture);
            SetTexture(id, materialIndex, value);
        }

        public Color GetMainColor(int materialIndex)
        {
            int id = m_Materials[materialIndex].shader.GetFirstPropertyNameIdByAttribute(ShaderPropertyFlags.MainColor);
            return GetColor(id, materialIndex);
        }

        public void SetMainColor(int materialIndex, Color value)
        {
            int id = m_Materials[materialIndex].shader.GetFirstPropertyNameIdByAttribute(ShaderPropertyFlags.MainColor);
            SetColor(id, materialIndex, value);
        }

        /// <summary>
        /// Binds the renderer and reads its materials and blocks; after this, OnEnable no longer
        /// reinitializes.
        /// </summary>
        private void Initialize(Renderer renderer)
        {
            m_Renderer = renderer;
            InitializeMaterials();

            m_Initialized = true;
        }

        // propertyblock
        public void Clear(int materialIndex)
        {
            // Drops every override in this slot's block; once pushed, the renderer falls back to
            // the material's own values for that slot.
            m_Blocks[materialIndex].Clear();
            SetDirty();
        }

        public void SetDirty()
        {
            // Until DynamicLightManager.Instance reports RanStartCorrection, writes go straight to
            // the renderer, with one SetPropertyBlock per slot per call. After that, writes are
            // coalesced, so several setter calls in one frame cost a single push in LateUpdate.
            if (!DynamicLightManager.Instance.RanStartCorrection)
            {
                // update to renderer immediately
                SetPropertyBlocks();
                return;
            }

            // before updating the renderer,
            // mark dirty to avoid redundant updates
            m_Dirty = true;
            // Enabling the component is what schedules LateUpdate, which disables itself again
            // when idle.
            enabled = true;
        }

        public void CopyProbeOcclusionArrayFrom(int materialIndex, Vector4[] occlusionProbes)
        {
            m_Blocks[materialIndex].CopyProbeOcclusionArrayFrom(occlusionProbes);
            SetDirty();
        }
        public void CopyProbeOcclusionArrayFrom(int materialIndex, Vector4[] occlusionProbes, int sourceStart, int destStart, int count)
        {
            m_Blocks[materialIndex].CopyProbeOcclusionArrayFrom(occlusionProbes, sourceStart, destStart, count);
            SetDirty();
        }
        public void CopyProbeOcclusionArrayFrom(int materialIndex, List<Vector4> occlusionProbes)
        {
            m_Blocks[materialIndex].CopyProbeOcclusionArrayFrom(occlusionProbes);
            SetDirty();
        }
        public void CopyProbeOcclusionArrayFrom(int materialIndex, List<Vector4> occlusionProbes, int sourceStart, int destStart, int count)
        {
            m_Blocks[materialIndex].CopyProbeOcclusionArrayFrom(occlusionProbes, sourceStart, destStart, count);
            SetDirty();
        }
        public void CopySHCoefficientArraysFrom(int materialIndex, SphericalHarmonicsL2[] lightProbes)
        {
            m_Blocks[materialIndex].CopySHCoefficientArraysFrom(lightProbes);
            SetDirty();
        }
        /// <summary>
        /// Applies the same range to every slot's block and marks dirty once; with zero slots it
        /// returns without marking dirty.
        /// </summary>
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes, int sourceStart, int destStart, int count)
        {
            int blockCount = Mathf.Min(MaterialCount, m_Blocks.Count);
            if (blockCount == 0)
            {
                return;
            }
            for (int i = 0; i < blockCount; i++)
            {
                m_Blocks[i].CopySHCoefficientArraysFrom(lightProbes, sourceStart, destStart, count);
            }
            SetDirty();
        }
        public void CopySHCoefficientArraysFrom(int materialIndex, SphericalHarmonicsL2[] lightProbes, int sourceStart, int destStart, int count)
        {
            m_Blocks[materialIndex].CopySHCoefficientArraysFrom(lightProbes, sourceStart, destStart, count);
            SetDirty();
        }
        public void CopySHCoefficientArraysFrom(int materialIndex, List<SphericalHarmonicsL2> lightProbes)
        {
            m_Blocks[materialIndex].CopySHCoefficientArraysFrom(lightProbes);
            SetDirty();
        }
        public void CopySHCoefficientArraysFrom(int materialIndex, List<SphericalHarmonicsL2> lightProbes, int sourceStart, int destStart, int count)
        {
            m_Blocks[materialIndex].CopySHCoefficientArraysFrom(lightProbes, sourceStart, destStart, count);
            SetDirty();
        }

        /// <summary>
        /// Replaces one slot and reassigns the whole array, because sharedMaterials takes an array;
        /// ToArray allocates on each call. The block list is not resized, so the slot count stays
        /// the same.
        /// </summary>
        public void SetMaterial(int materialIndex, Material material)
        {
            m_Materials[materialIndex] = material;
            m_Renderer.sharedMaterials = m_Materials.ToArray();
            SetDirty();
        }

        public void SetMaterials(Material[] materials)
        {
            m_Renderer.sharedMaterials = materials;
            // The slot count may change, so the blocks are rebuilt. Existing blocks are refilled
            // from the renderer, which replaces any local edits not yet pushed by LateUpdate.
            InitializeMaterials();
        }

        public bool HasProperty(int nameID, int materialIndex)
        {
            return m_Materials[materialIndex].HasProperty(nameID);
        }
        
        /// <summary>
        /// The block's value wins if the block has one for nameID; otherwise the cached material's
        /// value is returned. Example: after SetColor(id, 0, red), GetColor(id, 0) returns red even
        /// before LateUpdate pushes it.
        /// </summary>
        public Color GetColor(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasColor(nameID))
            {
                return block.GetColor(nameID);
            }
            return m_Materials[materialIndex].GetColor(nameID);
        }

        /// <summary>
        /// The array getters test with HasProperty, which is true when the block holds a value for
        /// nameID under any type.
        /// </summary>
        public float[] GetFloatArray(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasProperty(nameID))
            {
                return block.GetFloatArray(nameID);
            }
            return m_Materials[materialIndex].GetFloatArray(nameID);
        }
        
        public void GetFloatArray(int nameID, int materialIndex, List<float> values)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasProperty(nameID))
            {
                block.GetFloatArray(nameID, values);
            }
            else
            {
                m_Materials[materialIndex].GetFloatArray(nameID, values);
            }
        }

        public Matrix4x4[] GetMatrixArray(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasProperty(nameID))
            {
                return block.GetMatrixArray(nameID);
            }
            return m_Materials[materialIndex].GetMatrixArray(nameID);
        }
        
        public void GetMatrixArray(int nameID, int materialIndex, List<Matrix4x4> values)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasProperty(nameID))
            {
                block.GetMatrixArray(nameID, values);
            }
            else
            {
                m_Materials[materialIndex].GetMatrixArray(nameID, values);
            }
        }

        public Vector4[] GetVectorArray(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasProperty(nameID))
            {
                return block.GetVectorArray(nameID);
            }
            return m_Materials[materialIndex].GetVectorArray(nameID);
        }
        
        public void GetVectorArray(int nameID, int materialIndex, List<Vector4> values)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasProperty(nameID))
            {
                block.GetVectorArray(nameID, values);
            }
            else
            {
                m_Materials[materialIndex].GetVectorArray(nameID, values);
            }
        }
        
        public Vector4 GetVector(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasVector(nameID))
            {
                return block.GetVector(nameID);
            }
            return m_Materials[materialIndex].GetVector(nameID);
        }

        public Matrix4x4 GetMatrix(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasMatrix(nameID))
            {
                return block.GetMatrix(nameID);
            }
            return m_Materials[materialIndex].GetMatrix(nameID);
        }

        public int GetInteger(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasInteger(nameID))
            {
                return block.GetInteger(nameID);
            }
            return m_Materials[materialIndex].GetInteger(nameID);
        }

        /// <summary>
        /// Pairs HasInt with GetInt, separately from the HasInteger/GetInteger pair above, so each
        /// getter tests the same kind of value it reads.
        /// </summary>
        public int GetInt(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasInt(nameID))
            {
                return block.GetInt(nameID);
            }
            return m_Materials[materialIndex].GetInt(nameID);
        }

        public float GetFloat(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasFloat(nameID))
            {
                return block.GetFloat(nameID);
            }
            return m_Materials[materialIndex].GetFloat(nameID);
        }
        
        public Texture GetTexture(int nameID, int materialIndex)
        {
            var block = m_Blocks[materialIndex];
            if (block.HasTexture(nameID))
            {
                return block.GetTexture(nameID);
            }
            return m_Materials[materialIndex].GetTexture(nameID);
        }
        
        #region Set
        
        /// <summary>
        /// Overloads without a materialIndex write every slot up to the smaller of MaterialCount
        /// and the block count, then mark dirty once.
        /// </summary>
        public void SetColor(int nameID, Color value)
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                m_Blocks[i].SetColor(nameID, value);
            }
            SetDirty();
        }
        
        public void SetColor(int nameID, int materialIndex, Color value)
        {
            m_Blocks[materialIndex].SetColor(nameID, value);
            SetDirty();
        }

        public void SetMatrix(int nameID, int materialIndex, Matrix4x4 value)
        {
            m_Blocks[materialIndex].SetMatrix(nameID, value);
            SetDirty();
        }

        public void SetVector(int nameID, Vector4 value)
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                m_Blocks[i].SetVector(nameID, value);
            }
            SetDirty();
        }
        
        public void SetVector(int nameID, int materialIndex, Vector4 value)
        {
            m_Blocks[materialIndex].SetVector(nameID, value);
            SetDirty();
        }

        public void SetVectorArray(int nameID, Vector4[] value)
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                m_Blocks[i].SetVectorArray(nameID, value);
            }
            SetDirty();
        }
        
        public void SetVectorArray(int nameID, int materialIndex, Vector4[] value)
        {
            m_Blocks[materialIndex].SetVectorArray(nameID, value);
            SetDirty();
        }
        
        public void SetInteger(int nameID, int value)
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                m_Blocks[i].SetInteger(nameID, value);
            }
            SetDirty();
        }
        
        public void SetInteger(int nameID, int materialIndex, int value)
        {
            m_Blocks[materialIndex].SetInteger(nameID, value);
            SetDirty();
        }

        public void SetFloat(int nameId, float value)
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                m_Blocks[i].SetFloat(nameId, value);
            }
            SetDirty();
        }

        public void SetFloat(int nameID, int materialIndex, float value)
        {
            m_Blocks[materialIndex].SetFloat(nameID, value);
            SetDirty();
        }

        public void SetTexture(int nameID, Texture value)
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                m_Blocks[i].SetTexture(nameID, value);
            }
            SetDirty();
        }
        
        public void SetTexture(int nameID, int materialIndex, Texture value)
        {
            m_Blocks[materialIndex].SetTexture(nameID, value);
            SetDirty();
        }

        /// <summary>
        /// Edits the cached shared Material assets directly, so the keyword change reaches every
        /// renderer using those materials and needs no block push; SetDirty is therefore not
        /// called.
        /// </summary>
        public void SetKeyword(string keyword, bool value)
        {
            for (int i = 0, count = Mathf.Min(MaterialCount, m_Blocks.Count); i < count; i++)
            {
                if (value)
                {
                    m_Materials[i].EnableKeyword(keyword);
                }
                else
                {
                    m_Materials[i].DisableKeyword(keyword);
                }
            }
        }
        #endregion
    }
}
