/*
 * Starts the plug-in as the game would: builds the local player's scene, loads the plug-in (and,
 * with --models, the two optional plug-ins) and runs frames, printing what each camera drew and
 * where the main camera is. The plug-in's log is printed as it goes.
 */
using System;
using System.Linq;
using ThirdPerson;
using UmamusumeSemiBots;
using UnityEngine;

bool models = args.Contains("--models");
using LocalPlayerScene scene = models
    ? new LocalPlayerScene(null, typeof(ModelPlugin), typeof(ThirdPersonPlugin))
    : new LocalPlayerScene();
for (int frame = 1; frame <= 3; frame++)
{
    scene.Frames();
    Console.WriteLine($"frame {frame}");
    Console.WriteLine("  main camera drew:  " + string.Join(", ", scene.MainCamera.drawn.Select(r => r.name)));
    Console.WriteLine("  other camera drew: " + string.Join(", ", scene.OtherCamera.drawn.Select(r => r.name)));
    Console.WriteLine("  main camera at " + scene.MainCamera.transform.position);
}
