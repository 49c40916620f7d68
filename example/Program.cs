// The start: the host's part, as BepInEx and the game would do it for the plug-in, and no more.
// It sets up a minimal level, adds the plug-in, and runs Update and FixedUpdate every 20 ms.
// Each line typed is a key name, sent to OnGUI as a KeyDown then a KeyUp; pause and resume set
// Time.timeScale. At the end of the input the plug-in is destroyed.
using System.Collections.Concurrent;
using BepInEx;
using UnityEngine;
using ValvoDex.EggingOn;

Paths.BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
new GameObject("Ground").AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
GameObject egg = new GameObject("Egg") { tag = "Player" };
egg.transform.position = new Vector3(0f, 0.75f, 0f);
Rigidbody body = egg.AddComponent<Rigidbody>();
egg.AddComponent<SphereCollider>().radius = 0.25f;
new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

BlockingCollection<string> typed = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) typed.Add(line.Trim());
    typed.CompleteAdding();
}) { IsBackground = true }.Start();
string shown = body.velocity.ToString();
Console.WriteLine("Egg velocity " + shown + ". Type a key name (F8, F9), pause or resume.");
while (!typed.IsCompleted)
{
    while (typed.TryTake(out string key))
    {
        if (key == "pause" || key == "resume") Time.timeScale = key == "pause" ? 0f : 1f;
        else if (Enum.TryParse(key, true, out KeyCode code))
            foreach (EventType type in new[] { EventType.KeyDown, EventType.KeyUp })
            {
                Event.current = new Event { type = type, keyCode = code };
                plugin.gameObject.SendMessage("OnGUI");
            }
        else Console.WriteLine("Unknown key " + key);
    }
    plugin.gameObject.SendMessage("Update");
    plugin.gameObject.SendMessage("FixedUpdate");
    if (body.velocity.ToString() != shown) Console.WriteLine("Egg velocity " + (shown = body.velocity.ToString()));
    Thread.Sleep(20);
}
UnityEngine.Object.Destroy(plugin);
