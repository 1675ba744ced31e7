// The start: loads the plug-in as BepInEx's chainloader would, in the stand-in game, and plays a chair's sit and stand.
using System;
using System.Linq;
using MissingAnimations;
using UnityEngine;

namespace Host {
    static class Program {
        static void Main() {
            // The world: a floor, and a chair facing +z with its seat 0.45 up.
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(20f, 1f, 20f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            var chair = new GameObject("piece_chair");
            chair.AddComponent<Piece>();
            var seat = chair.AddComponent<BoxCollider>();
            seat.center = new Vector3(0f, 0.22f, 0f);
            seat.size = new Vector3(0.5f, 0.45f, 0.5f);
            var point = new GameObject("attach").transform;
            point.SetParent(chair.transform, false);
            point.localPosition = new Vector3(0f, 0.45f, 0f);
            var c = chair.AddComponent<Chair>();
            c.m_attachPoint = point;
            c.m_attachAnimation = "attach_chair";

            // BepInEx's part: one manager object given the plug-in, so its Awake binds the settings and patches.
            var manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<MissingAnimationsPlugin>();

            // The game's part: the local player spawns 3 m in front of the chair, facing it.
            Player player = Player.Spawn(new Vector3(0f, 0f, 3f), Quaternion.LookRotation(Vector3.back, Vector3.up));
            Console.WriteLine("Player components: " + string.Join(", ", player.GetComponents<Component>().Select(k => k.GetType().Name)));

            Transform hips = player.GetComponentsInChildren<Transform>().First(t => t.name == "Hips");
            Func<bool> sitting = () => player.GetComponents<MonoBehaviour>().Any(b => b.GetType().Name == "Sitter" && (bool)b.GetType().GetProperty("Playing", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(b));
            Step(player, Vector3.zero, 5);
            Console.WriteLine("Chair.Interact: " + c.Interact(player, false, false));
            int frame = 0;
            for (; frame < 400 && !player.IsAttached(); frame++) Step(player, Vector3.zero, 1);
            Console.WriteLine($"attached after {frame} frames of walking: {player.IsAttached()}");
            Show("sit", hips, point, player, sitting, Vector3.zero);
            // Any move input stands the player up (the game calls AttachStop).
            Step(player, Vector3.forward, 1);
            Console.WriteLine("attached after move input: " + player.IsAttached());
            Show("stand", hips, point, player, sitting, Vector3.zero);

            UnityEngine.Object.Destroy(manager);
            Console.WriteLine("plug-in destroyed; player components: " + string.Join(", ", player.GetComponents<Component>().Select(k => k.GetType().Name)));
        }

        // Steps frames with the game's input for this frame, as its player controller hands it on.
        static void Step(Player p, Vector3 move, int frames) {
            for (int i = 0; i < frames; i++) {
                p.SetControls(move, false, false, false, false, false, false, false, false, false, false, false);
                Frame.Step(0.02f);
            }
        }

        // Prints the hips, in the seat's space, every 0.2 s while the clip plays.
        static void Show(string what, Transform hips, Transform seat, Player p, Func<bool> playing, Vector3 move) {
            for (int i = 0; i < 300 && (i == 0 || playing()); i++) {
                if (i % 10 == 0) Console.WriteLine($"  {what} t={i * 0.02f:0.00}s playing={playing()} hips={seat.InverseTransformPoint(hips.position)}");
                Step(p, move, 1);
            }
            Console.WriteLine($"  {what} done: hips={seat.InverseTransformPoint(hips.position)}");
        }
    }
}
