// Plays the engine's part for one scene, frame by frame, and calls each job as a game script would.
using System;
using AlpacaIT.DynamicLighting;
using RalvoNo;
using RalvoNo.Rendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

int baseMap = Shader.PropertyToID("_BaseMap");
int baseColor = Shader.PropertyToID("_BaseColor");
int smoothness = Shader.PropertyToID("_Smoothness");
// _BaseMap is flagged as the main texture and _BaseColor as the main colour, so SetMainTexture and
// SetMainColor further down land on these two. _Smoothness has no flag.
var shader = new Shader("Lit", ("_BaseMap", ShaderPropertyFlags.MainTexture), ("_BaseColor", ShaderPropertyFlags.MainColor), ("_Smoothness", ShaderPropertyFlags.None));
var materials = new[] { new Material(shader) { name = "Red" }, new Material(shader) { name = "Grey" }, new Material(shader) { name = "Gold" } };
materials[0].SetColor(baseColor, new Color(1, 0, 0));
materials[2].SetColor(baseColor, new Color(1, 0.8f, 0));
materials[1].SetColor(baseColor, new Color(0.5f, 0.5f, 0.5f));

var body = new GameObject("Body");
var renderer = body.AddComponent<Renderer>();
renderer.sharedMaterials = new[] { materials[0], materials[1] };
renderer.isVisible = true;
var listener = body.AddComponent<GIRendererListener>();
var lighting = new GameObject("Lighting");
var giObject = new GameObject("GI");
giObject.transform.parent = lighting.transform;
// The GI object is an inactive child, not a root, so Send never reaches it;
// GIManager.TryGetForScene still finds it at the end.
giObject.SetActive(false);
giObject.AddComponent<GIManager>();

// Reads what the renderer really holds for one material slot, rather than what the group holds but
// has not pushed yet. A slot never pushed gives an empty block.
MaterialPropertyBlock Pushed(int materialIndex)
{
    var block = new MaterialPropertyBlock();
    renderer.GetPropertyBlock(block, materialIndex);
    return block;
}

// Plays the engine's per-frame call: only the active scene's root objects get the message, each
// through SendMessage on its own components.
void Send(string message)
{
    foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
    {
        root.SendMessage(message);
    }
}

int frame = 0;
// The lambda runs before and after one LateUpdate, so a value that differs between the two printed
// lines is a change that waited for LateUpdate.
void Frame(string job, Func<object> pushed)
{
    Console.WriteLine($"frame {++frame}: {job}; renderer before LateUpdate: {pushed()}");
    Send("LateUpdate");
    Console.WriteLine($"frame {frame}: renderer after LateUpdate: {pushed()}");
}

var group = PropertyBlockGroup.GetOrCreate(renderer);
group.SetFloat(smoothness, 0, 0.5f);
Console.WriteLine($"before the first frame: smoothness 0.5 on material 0 reaches the renderer at once: {Pushed(0).GetFloat(smoothness)}");

Send("Start");
Console.WriteLine($"frame 1: Start sent; start correction ran: {DynamicLightManager.Instance.RanStartCorrection}; listener visible: {listener.IsVisible}");
Frame("first LateUpdate", () => $"group enabled {group.enabled}");

group.SetColor(baseColor, 1, new Color(0, 1, 0));
// With no index, the value goes to every block the group has, here both materials.
group.SetFloat(smoothness, 0.9f);
Frame("green on material 1, smoothness 0.9 on all", () => $"{Pushed(1).GetColor(baseColor)}, smoothness {Pushed(0).GetFloat(smoothness)}/{Pushed(1).GetFloat(smoothness)}");

var texture = new Texture { name = "Bricks" };
group.SetMainColor(0, new Color(0, 0, 1));
group.SetMainTexture(0, texture);
// Material 1 gets no main colour from this call, so it still reads the green _BaseColor override
// set earlier.
Console.WriteLine($"main colour of material 0: {group.GetMainColor(0)}, of material 1: {group.GetMainColor(1)}; main texture: {group.GetMainTexture(0)}");
Frame("blue main colour and main texture on material 0", () => $"{Pushed(0).GetColor(baseColor)}, {Pushed(0).GetTexture(baseMap)}");

var probe = new SphericalHarmonicsL2();
probe[0, 0] = 0.75f;
group.CopySHCoefficientArraysFrom(0, new[] { probe });
group.CopyProbeOcclusionArrayFrom(1, new[] { new Vector4(1, 0.5f, 0, 0) });
Frame("SH probe on material 0, probe occlusion on material 1", () => $"SH {Pushed(0).GetSHCoefficients()?[0][0, 0]}, occlusion {Pushed(1).GetVectorArray(MaterialPropertyBlock.ProbesOcclusionID)?[0]}");

// Swaps the renderer's shared material in slot 1 but keeps that slot's overrides, so the green
// colour still wins over Gold's.
group.SetMaterial(1, materials[2]);
Console.WriteLine($"SetMaterial(1, Gold): material 1 colour now {group.GetColor(baseColor, 1)} (override kept), renderer has {string.Join(", ", (object[])renderer.sharedMaterials)}");
// Grows the group to three materials. Slot 2 has no override and reads Gold's colour, while slot
// 0's smoothness override survives.
group.SetMaterials(materials);
Console.WriteLine($"SetMaterials with three: count {group.MaterialCount}, material 2 colour {group.GetColor(baseColor, 2)} (from Gold), material 0 smoothness {group.GetFloat(smoothness, 0)} (kept)");
// Keywords are switched on the shared Material objects themselves, so all three materials change,
// not per-renderer blocks.
group.SetKeyword("_EMISSION", true);
Console.WriteLine($"SetKeyword _EMISSION on: {materials[0].IsKeywordEnabled("_EMISSION")}, {materials[1].IsKeywordEnabled("_EMISSION")}, {materials[2].IsKeywordEnabled("_EMISSION")}");

// Drops every override of material 1, so the group falls back to the shared Gold material's
// colour.
group.Clear(1);
Frame("Clear(1)", () => $"material 1 has a colour override: {Pushed(1).HasColor(baseColor)}; group reads {group.GetColor(baseColor, 1)}");

// Visibility messages are not sent by the engine here, so the flag is set and the message is sent
// by hand.
renderer.isVisible = false;
body.SendMessage("OnBecameInvisible");
Console.WriteLine($"renderer hidden: listener visible {listener.IsVisible}");
renderer.isVisible = true;
body.SendMessage("OnBecameVisible");
Console.WriteLine($"renderer shown: listener visible {listener.IsVisible}");

// The search also covers inactive children, so the GI object is found; a scene with no objects
// gives false and a null manager.
Console.WriteLine($"GIManager in this scene: {GIManager.TryGetForScene(SceneManager.GetActiveScene(), out var manager)}, on {manager?.gameObject}");
Console.WriteLine($"GIManager in an empty scene: {GIManager.TryGetForScene(SceneManager.CreateScene("Empty"), out manager)}, {manager?.gameObject.ToString() ?? "null"}");
