// Plain stand-in for the Unity engine (UnityEngine and its Rendering and SceneManagement
// namespaces), holding only the members that the scripts, the example and the tests
// call. It hosts components in memory; nothing is rendered. The host sends the engine's messages
// (Start, LateUpdate, OnBecameVisible, ...) itself with GameObject.SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        DontSave = 52
    }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// Takes a root GameObject out of its scene.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            // Only a GameObject is accepted, and it is just dropped from its scene's list, with no
            // OnDestroy. The object still compares non-null, whereas Unity also destroys
            // components and makes a destroyed object equal null.
            var go = (GameObject)obj;
            go.scene.m_Objects.Remove(go);
        }

        public static T FindObjectOfType<T>() where T : Component
        {
            // Searches every scene, including inactive objects and disabled components, whereas
            // Unity's FindObjectOfType skips objects on inactive GameObjects.
            return SceneManager.s_Scenes.SelectMany(s => s.m_Objects).SelectMany(g => g.m_Components).OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(gameObject.m_Components.OfType<T>());
        }

        internal void Call(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        /// <summary>
        /// Turning a behaviour on calls its OnEnable, as the engine does.
        /// </summary>
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                bool wasEnabled = m_Enabled;
                // Switching off calls no OnDisable, and OnEnable runs even while the GameObject is
                // inactive. Unity calls OnDisable, and on an inactive object it holds both back.
                m_Enabled = value;
                if (value && !wasEnabled)
                {
                    Call("OnEnable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Light : Behaviour
    {
    }

    public class Texture : Object
    {
    }

    public sealed class Transform : Component
    {
        private Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Transform parent
        {
            get => m_Parent;
            set
            {
                m_Parent?.m_Children.Remove(this);
                m_Parent = value;
                m_Parent?.m_Children.Add(this);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public Scene scene { get; internal set; }

        /// <summary>
        /// A new object lands in the active scene.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene = SceneManager.GetActiveScene();
            scene.m_Objects.Add(this);
        }

        /// <summary>
        /// Only the flag changes and no OnEnable or OnDisable reaches the components, unlike
        /// Unity's SetActive.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// Calls OnEnable on a new enabled behaviour, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            m_Components.Add(component);
            // Calls no Awake and does not enforce DisallowMultipleComponent. Unity calls Awake
            // first, and on an inactive GameObject it calls neither Awake nor OnEnable.
            if (component is Behaviour behaviour && behaviour.enabled)
            {
                component.Call("OnEnable");
            }
            return component;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = m_Components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        /// <summary>
        /// Depth first from this object; inactive objects are skipped unless asked for.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
            {
                return default;
            }
            if (TryGetComponent(out T component))
            {
                return component;
            }
            foreach (var child in transform.m_Children)
            {
                component = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (component != null)
                {
                    return component;
                }
            }
            return default;
        }

        /// <summary>
        /// Calls the named method, private ones too, on each component that has it.
        /// </summary>
        public void SendMessage(string methodName)
        {
            // A message that no component handles is silently ignored, whereas Unity's SendMessage
            // by default logs an error when there is no receiver.
            foreach (var component in m_Components.ToArray())
            {
                component.Call(methodName);
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_SharedMaterials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> m_Slots = new Dictionary<int, MaterialPropertyBlock>();

        /// <summary>
        /// Both are writable here so the host and tests can set them; in Unity they are read-only
        /// and set by the engine.
        /// </summary>
        public bool isVisible { get; set; }
        public bool isPartOfStaticBatch { get; set; }

        public Material[] sharedMaterials
        {
            get => (Material[])m_SharedMaterials.Clone();
            set => m_SharedMaterials = (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> materials)
        {
            materials.Clear();
            materials.AddRange(m_SharedMaterials);
        }

        private int GetMaterialCount() => m_SharedMaterials.Length;

        /// <summary>
        /// Copies the block's values into this renderer's slot for the material.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var slot = new MaterialPropertyBlock();
            slot.CopyFrom(properties);
            m_Slots[materialIndex] = slot;
        }

        /// <summary>
        /// Replaces the block's values with the slot's; an unset slot leaves the block empty.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.CopyFrom(m_Slots.TryGetValue(materialIndex, out var slot) ? slot : new MaterialPropertyBlock());
        }
    }

    public record struct Color(float r, float g, float b, float a = 1f);

    public record struct Vector4(float x, float y, float z, float w);

    public record struct Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3);

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private readonly (string name, ShaderPropertyFlags flags)[] m_Properties;

        /// <summary>
        /// The host declares the shader's properties in order, each with its flags.
        /// </summary>
        public Shader(string name, params (string name, ShaderPropertyFlags flags)[] properties)
        {
            this.name = name;
            m_Properties = properties;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
            {
                s_Ids.Add(name, id = s_Ids.Count);
            }
            return id;
        }

        public int GetPropertyCount() => m_Properties.Length;
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => m_Properties[propertyIndex].flags;
        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex].name;
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(m_Properties[propertyIndex].name);
    }

    /// <summary>
    /// Values stored by property id, shared by Material and MaterialPropertyBlock; a Has* asks for
    /// the kind of value that was set. Int is the engine's legacy form, kept as a float.
    /// </summary>
    public abstract class PropertySheet : Object
    {
        internal Dictionary<int, object> m_Values = new Dictionary<int, object>();

        private bool Has<T>(int nameID) => m_Values.TryGetValue(nameID, out var value) && value is T;
        /// <summary>
        /// A Material gives the default for any property never set on it, whereas Unity's Material
        /// returns the shader's default value.
        /// </summary>
        internal T Get<T>(int nameID) => m_Values.TryGetValue(nameID, out var value) && value is T t ? t : default;

        private void Fill<T>(int nameID, List<T> values)
        {
            values.Clear();
            values.AddRange(Get<T[]>(nameID) ?? new T[0]);
        }

        public bool HasColor(int nameID) => Has<Color>(nameID);
        public bool HasVector(int nameID) => Has<Vector4>(nameID);
        public bool HasMatrix(int nameID) => Has<Matrix4x4>(nameID);
        public bool HasInteger(int nameID) => Has<int>(nameID);
        public bool HasInt(int nameID) => Has<float>(nameID);
        public bool HasFloat(int nameID) => Has<float>(nameID);
        public bool HasTexture(int nameID) => Has<Texture>(nameID);

        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public Matrix4x4 GetMatrix(int nameID) => Get<Matrix4x4>(nameID);
        public int GetInteger(int nameID) => Get<int>(nameID);
        public int GetInt(int nameID) => (int)Get<float>(nameID);
        public float GetFloat(int nameID) => Get<float>(nameID);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public float[] GetFloatArray(int nameID) => Get<float[]>(nameID);
        public Matrix4x4[] GetMatrixArray(int nameID) => Get<Matrix4x4[]>(nameID);
        public Vector4[] GetVectorArray(int nameID) => Get<Vector4[]>(nameID);
        public void GetFloatArray(int nameID, List<float> values) => Fill(nameID, values);
        public void GetMatrixArray(int nameID, List<Matrix4x4> values) => Fill(nameID, values);
        public void GetVectorArray(int nameID, List<Vector4> values) => Fill(nameID, values);

        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Values[nameID] = value;
        public void SetInteger(int nameID, int value) => m_Values[nameID] = value;
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        /// <summary>
        /// An array of any length replaces the stored one, whereas Unity's MaterialPropertyBlock
        /// fixes an array's length the first time it is set.
        /// </summary>
        public void SetVectorArray(int nameID, Vector4[] values) => m_Values[nameID] = values.Clone();
        public void SetFloatArray(int nameID, float[] values) => m_Values[nameID] = values.Clone();
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => m_Values[nameID] = values.Clone();
    }

    public class Material : PropertySheet
    {
        private readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        /// <summary>
        /// True when the material's shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyNameId(i) == nameID)
                {
                    return true;
                }
            }
            return false;
        }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock : PropertySheet
    {
        /// <summary>
        /// Where copied probe data is kept: SH coefficients and probe occlusion, each an array.
        /// </summary>
        public static readonly int SHCoefficientsID = Shader.PropertyToID("unity_SHCoefficients");
        public static readonly int ProbesOcclusionID = Shader.PropertyToID("unity_ProbesOcclusion");

        public void Clear() => m_Values.Clear();
        public bool HasProperty(int nameID) => m_Values.ContainsKey(nameID);
        internal void CopyFrom(MaterialPropertyBlock other) => m_Values = new Dictionary<int, object>(other.m_Values);

        public SphericalHarmonicsL2[] GetSHCoefficients() => Get<SphericalHarmonicsL2[]>(SHCoefficientsID);

        /// <summary>
        /// Copies count items from sourceStart into the kept array at destStart, which grows as
        /// needed; a whole copy replaces the array.
        /// </summary>
        private void Copy<T>(int nameID, IList<T> source, int sourceStart, int destStart, int count, bool whole = false)
        {
            var old = whole ? new T[0] : Get<T[]>(nameID) ?? new T[0];
            var dest = new T[Math.Max(old.Length, destStart + count)];
            old.CopyTo(dest, 0);
            for (int i = 0; i < count; i++)
            {
                dest[destStart + i] = source[sourceStart + i];
            }
            m_Values[nameID] = dest;
        }

        public void CopyProbeOcclusionArrayFrom(Vector4[] occlusionProbes) => Copy(ProbesOcclusionID, occlusionProbes, 0, 0, occlusionProbes.Length, true);
        public void CopyProbeOcclusionArrayFrom(List<Vector4> occlusionProbes) => Copy(ProbesOcclusionID, occlusionProbes, 0, 0, occlusionProbes.Count, true);
        public void CopyProbeOcclusionArrayFrom(Vector4[] occlusionProbes, int sourceStart, int destStart, int count) => Copy(ProbesOcclusionID, occlusionProbes, sourceStart, destStart, count);
        public void CopyProbeOcclusionArrayFrom(List<Vector4> occlusionProbes, int sourceStart, int destStart, int count) => Copy(ProbesOcclusionID, occlusionProbes, sourceStart, destStart, count);
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes) => Copy(SHCoefficientsID, lightProbes, 0, 0, lightProbes.Length, true);
        public void CopySHCoefficientArraysFrom(List<SphericalHarmonicsL2> lightProbes) => Copy(SHCoefficientsID, lightProbes, 0, 0, lightProbes.Count, true);
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes, int sourceStart, int destStart, int count) => Copy(SHCoefficientsID, lightProbes, sourceStart, destStart, count);
        public void CopySHCoefficientArraysFrom(List<SphericalHarmonicsL2> lightProbes, int sourceStart, int destStart, int count) => Copy(SHCoefficientsID, lightProbes, sourceStart, destStart, count);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        /// <summary>
        /// The order is ignored, so SendMessage reaches components in the order they were added,
        /// while Unity runs scripts by this order.
        /// </summary>
        public DefaultExecutionOrder(int order)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    [Flags]
    public enum ShaderPropertyFlags
    {
        None = 0,
        MainTexture = 1 << 7,
        MainColor = 1 << 8
    }

    /// <summary>
    /// A light probe's 27 coefficients, by colour channel (0-2) and coefficient (0-8); copied on
    /// write so the struct keeps value semantics.
    /// </summary>
    public struct SphericalHarmonicsL2
    {
        private float[] m_Coefficients;

        public float this[int rgb, int coefficient]
        {
            get => m_Coefficients == null ? 0f : m_Coefficients[rgb * 9 + coefficient];
            set
            {
                var coefficients = m_Coefficients == null ? new float[27] : (float[])m_Coefficients.Clone();
                coefficients[rgb * 9 + coefficient] = value;
                m_Coefficients = coefficients;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// A scene is the list of objects placed in it; its roots are those without a parent.
    /// </summary>
    public struct Scene
    {
        internal List<GameObject> m_Objects;

        public GameObject[] GetRootGameObjects() => m_Objects.Where(g => g.transform.parent == null).ToArray();
    }

    public static class SceneManager
    {
        internal static readonly List<Scene> s_Scenes = new List<Scene> { NewScene() };

        private static Scene NewScene() => new Scene { m_Objects = new List<GameObject>() };

        public static Scene GetActiveScene() => s_Scenes[0];

        public static Scene CreateScene(string sceneName)
        {
            // The name is ignored, so duplicates are allowed; Unity rejects a scene name that is
            // already in use.
            var scene = NewScene();
            s_Scenes.Add(scene);
            return scene;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // Only this object moves and its children stay listed in the old scene, whereas Unity
            // moves a root with its whole hierarchy and refuses a non-root object.
            go.scene.m_Objects.Remove(go);
            go.scene = scene;
            scene.m_Objects.Add(go);
        }
    }
}
