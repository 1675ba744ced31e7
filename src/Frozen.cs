using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace MissingAnimations {
    // One creature, while it is being held too firmly to move at all.
    //
    // The speed multiplies the clip's own rate rather than writing over it, so
    // the creature still moves and still does what it was doing.
    internal sealed class Frozen {
        /// <summary>
        /// One entry per creature however many Frozen hold it, kept until the last is given back.
        /// </summary>
        static readonly Dictionary<Character, Original> originals = new Dictionary<Character, Original>();
        static readonly AccessTools.FieldRef<Character, Rigidbody> fRigid = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        // Shared by everyone holding the same creature, so it is restored only
        // when the last of them lets go.
        sealed class Original {
            /// <summary>
            /// Number of Frozen holding this creature that have not been given back.
            /// </summary>
            public int uses;
            public Rigidbody body;
            public bool wasKinematic;
            public RigidbodyConstraints savedConstraints;
            public MonsterAI ai;
            public bool aiWasOn;
            public readonly List<Animator> anims = new List<Animator>();
            public readonly List<float> speeds = new List<float>();
        }

        public static bool Active(Character creature) { return creature && originals.TryGetValue(creature, out Original o) && o.uses > 0; }

        static float Slow { get { return Mathf.Clamp01(MotionSettings.MountSlow.Value); } }

        readonly Character mount;
        Original o;
        bool returned;

        public Frozen(Character creature) {
            mount = creature;
            if (!creature) return;

            if (!originals.TryGetValue(creature, out o)) {
                o = new Original();
                // Speeds are captured only by the first holder, so later holders scale the
                // unslowed speed rather than an already slowed one.
                foreach (Animator a in creature.GetComponentsInChildren<Animator>()) if (a) { o.anims.Add(a); o.speeds.Add(a.speed); }
                o.body = fRigid(creature);
                if (o.body) { o.wasKinematic = o.body.isKinematic; o.savedConstraints = o.body.constraints; }
                o.ai = creature.GetComponent<MonsterAI>();
                if (o.ai) o.aiWasOn = o.ai.enabled;
                originals[creature] = o;
            }
            o.uses++;

            // A clip speed of 1 with MountSlow at 0.2 plays at 0.2. Slow is clamped, so it never
            // speeds a creature up.
            for (int i = 0; i < o.anims.Count; i++) if (o.anims[i]) o.anims[i].speed = o.speeds[i] * Slow;

            if (o.body) {
                if (!o.body.isKinematic) { o.body.linearVelocity = Vector3.zero; o.body.angularVelocity = Vector3.zero; }
                o.body.constraints = RigidbodyConstraints.FreezeAll;
            }
            // Movement is stopped before the AI is switched off.
            if (o.ai) { o.ai.StopMoving(); o.ai.enabled = false; }
        }

        // Anyone who sets a speed again is put back to the slowed one.
        public void Keep() {
            if (!mount || o == null || returned) return;
            for (int i = 0; i < o.anims.Count; i++) {
                Animator a = o.anims[i];
                float want = o.speeds[i] * Slow;
                if (a && Mathf.Abs(a.speed - want) > 0.0001f) a.speed = want;
            }
            if (o.body && !o.body.isKinematic) { o.body.linearVelocity = Vector3.zero; o.body.angularVelocity = Vector3.zero; }
        }

        // The mount may be gone.
        public void GiveBack() {
            if (o == null || returned) return;
            // Marked first, so a second call on the same Frozen never counts down twice.
            returned = true;
            if (--o.uses > 0) return;
            Restore(o);
            originals.Remove(mount);
        }

        static void Restore(Original o) {
            for (int i = 0; i < o.anims.Count; i++) if (o.anims[i]) o.anims[i].speed = o.speeds[i];
            if (o.body) { o.body.constraints = o.savedConstraints; o.body.isKinematic = o.wasKinematic; }
            if (o.ai) o.ai.enabled = o.aiWasOn;
        }
    }
}
