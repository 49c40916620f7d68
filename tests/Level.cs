using System.Net;
using System.Net.Sockets;
using UnityEngine;

// The stand-ins hold static state (scene, Time, Paths), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoDex.EggingOn.Tests
{
    /// <summary>A minimal level: static ground, a 1 kg egg tagged Player resting on it, and a main camera.</summary>
    public abstract class Level : IDisposable
    {
        protected readonly Rigidbody Egg;
        protected readonly Camera MainCamera;

        protected Level()
        {
            new GameObject("Ground").AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            GameObject egg = new GameObject("Egg") { tag = "Player" };
            egg.transform.position = new Vector3(0f, 0.75f, 0f);
            Egg = egg.AddComponent<Rigidbody>();
            egg.AddComponent<SphereCollider>().radius = 0.25f;
            MainCamera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        }

        /// <summary>A loopback WebSocket URL on a port that is free now.</summary>
        protected static Uri FreeUrl()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new Uri("ws://localhost:" + port + "/");
        }

        protected static string Gift(string name, string streakEnded = "true") =>
            "{\"event\":\"gift\",\"data\":{\"giftName\":\"" + name + "\",\"repeatCount\":2,\"repeatEnd\":" + streakEnded + ",\"nickname\":\"amy\"}}";

        public virtual void Dispose()
        {
            foreach (Transform node in UnityEngine.Object.FindObjectsOfType<Transform>()) UnityEngine.Object.Destroy(node.gameObject);
            Time.timeScale = 1f;
        }
    }
}
