/*
 * Shared base for the scene tests. It captures console output into Log and builds LocalPlayerScene
 * instances from config text and plugin types. It also gives helpers to read config values, list
 * the main camera's body copies, press keys for one frame and compare vectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The engine's objects, the game's singletons and Harmony's patches are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the example's scene, runs frames and reads what the cameras drew and the log.</summary>
public abstract class SceneTest : IDisposable
{
    /// <summary>
    /// Copies are named with this prefix plus the source renderer's name. Copies and Copy rely on
    /// it.
    /// </summary>
    protected const string CopyPrefix = "SYVORIA FirstPersonBody UmamusumeSemibots ";
    /// <summary>
    /// Config text that zeroes the vertical and depth offsets, so the camera sits at the stock head
    /// position.
    /// </summary>
    protected const string NoOffsets = "[Camera]\nVerticalOffsetCm = 0\nDepthOffsetCm = 0\n";
    protected readonly StringWriter Log = new StringWriter();
    protected LocalPlayerScene Scene;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test's Log starts empty.
    /// </summary>
    protected SceneTest() => Console.SetOut(Log);

    protected LocalPlayerScene Load(string config = null, params Type[] plugins)
    {
        // Tests that call Load in a loop dispose the previous scene first.
        Scene?.Dispose();
        return Scene = new LocalPlayerScene(config, plugins);
    }

    public void Dispose() => Scene?.Dispose();

    protected Vector3 CameraPosition => Scene.MainCamera.transform.position;

    /// <summary>
    /// Single throws if the key is missing or repeated. The value is the text after "key = ".
    /// </summary>
    protected static string ConfigValue(string key) => File.ReadAllLines(LocalPlayerScene.ConfigPath)
        .Single(line => line.StartsWith(key + " = ")).Substring(key.Length + 3);

    protected static IEnumerable<string> Copies(Camera camera) => camera.drawn
        .Where(r => r.name.StartsWith(CopyPrefix)).Select(r => r.name.Substring(CopyPrefix.Length));

    protected static Renderer Copy(Camera camera, string source) => camera.drawn.Single(r => r.name == CopyPrefix + source);

    /// <summary>Presses the keys, runs a frame, and releases them.</summary>
    protected void Press(params Key[] keys)
    {
        foreach (Key key in keys)
        {
            Scene.Keyboard[key].Press();
        }
        // Keys are held through exactly one frame and are released only afterwards, so each press
        // is seen once.
        Scene.Frames();
        foreach (Key key in keys)
        {
            Scene.Keyboard[key].Release();
        }
    }

    /// <summary>
    /// The tolerance is 1 mm of distance between the two points.
    /// </summary>
    protected static void AssertNear(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, was {actual}");
}
