/*
 * Tests live config reloading and plug-in teardown. Edits go to the config file on disk, either in
 * place or by writing a temporary file and moving it over the original. Until advances frames with
 * short sleeps so the file watcher's event can be applied. Other tests check that AllAnimations
 * off leaves the local player to the game while a remote copy still replays, and that destroying
 * the manager object removes patches, components, Body owners and the watch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MissingAnimations.Tests {
    public class SettingsTests {
        // Frames until the watcher's event has been applied by the plug-in's Update, or two seconds.
        static void Until(Func<bool> done) {
            // At most 200 sleeps of 10 ms, with a 0.02 s frame after each.
            for (int i = 0; i < 200 && !done(); i++) { Thread.Sleep(10); Frame.Step(0.02f); }
            Assert.True(done());
        }

        static void Edit(World w, string from, string to, bool replace = false) {
            string text = File.ReadAllText(w.ConfigPath).Replace(from, to);
            if (!replace) { File.WriteAllText(w.ConfigPath, text); return; }
            // The replace path covers a save that moves a new file over the config instead of
            // rewriting it.
            string tmp = w.ConfigPath + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, w.ConfigPath, true);
        }

        static Player SitDown(Chair c) {
            // Spawns 0.8 m in front, 0.1 m off centre, and settles two frames before interacting.
            Player p = World.Spawn(c.transform.position + new Vector3(0.1f, 0f, 0.8f), Vector3.back);
            World.Step(p, 2);
            c.Interact(p, false, false);
            return p;
        }

        [Fact]
        public void EditsAreAppliedLiveClampedAndOnlyOnce() {
            using var world = new World();
            Edit(world, "ChairSitSpeed = 0.7", "ChairSitSpeed = 5");
            // 5 is clamped to 2, the top of the 0.3 to 2 range written in the config.
            Until(() => MotionSettings.ChairSitSpeed.Value == 2f);
            // 4 is SitDownSpeed 2 times the clamped ChairSitSpeed 2.
            Assert.Equal(4f, MotionSettings.SeatRate("ChairSit", true), 3);

            Edit(world, "Chairs = true", "Chairs = false", replace: true);
            Until(() => !MotionSettings.Chairs.Value);
            Player p = SitDown(World.Chair("piece_chair", Vector3.zero));
            Assert.True(p.IsAttached());
            Assert.False(p.GetComponent<Sitter>().Playing);

            // A save that leaves the file's time as it was is not read again.
            DateTime was = File.GetLastWriteTimeUtc(world.ConfigPath);
            // The value in memory now differs from the file's "Chairs = false", so a reread would
            // show up here.
            MotionSettings.Chairs.Value = true;
            Edit(world, "ChairStandSpeed = 0.7", "ChairStandSpeed = 1.5");
            File.SetLastWriteTimeUtc(world.ConfigPath, was);
            // The same 20 sleeps and frames give the watcher time to act; neither value may
            // change.
            for (int i = 0; i < 20; i++) { Thread.Sleep(10); Frame.Step(0.02f); }
            Assert.True(MotionSettings.Chairs.Value);
            Assert.Equal(0.7f, MotionSettings.ChairStandSpeed.Value);
        }

        [Fact]
        public void AllAnimationsOffLeavesOwnCharacterToTheGameButRemoteCopiesReplay() {
            using var world = new World("[General]", "AllAnimations = false");
            Chair c = World.Chair("piece_chair", Vector3.zero);
            Player p = SitDown(c);
            Assert.True(p.IsAttached());
            Assert.False(p.GetComponent<Sitter>().Playing);
            Player copy = Player.SpawnRemote(p);
            p.AttachStop();

            // The sender had it on when it sat; the copy on this client replays it with AllAnimations off.
            p.transform.position = new Vector3(0.1f, 0f, 0.8f);
            World.Step(p, 5);
            MotionSettings.All.Value = true;
            c.Interact(p, false, false);
            Assert.True(p.GetComponent<Sitter>().Playing);
            MotionSettings.All.Value = false;
            // After it is switched off again the copy keeps receiving, and its Visual bone is
            // moved by the replay.
            World.Step(p, 20);
            Assert.True(PoseStream.Receiving(copy));
            Assert.NotEqual(Vector3.zero, World.Bone(copy, "Visual").localPosition);
        }

        [Fact]
        public void DestroyingThePluginUnpatchesAndShutsTheModuleDown() {
            var world = new World();
            using (world) {
                Player p = SitDown(World.Chair("piece_chair", Vector3.zero));
                World.Step(p, 5);
                Assert.True(p.GetComponent<Sitter>().Playing);
                // Destroying the Manager object removes the plug-in that lives on it.
                UnityEngine.Object.Destroy(world.Manager);

                // No Harmony patch owned by anyone may remain on any method.
                Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
                Assert.False(p.GetComponent<Sitter>() || p.GetComponent<PoseStream>() || p.GetComponent<Climber>());
                var owners = new List<object>();
                Body.CopyOwners(owners);
                Assert.Empty(owners);
                // The static ship reference is cleared as well.
                Assert.Null(HelmRudder.ship);

                // The watch has stopped: an edit no longer reaches the settings.
                Edit(world, "Chairs = true", "Chairs = false");
                for (int i = 0; i < 20; i++) { Thread.Sleep(10); Frame.Step(0.02f); }
                Assert.True(MotionSettings.Chairs.Value);
            }
        }
    }
}
