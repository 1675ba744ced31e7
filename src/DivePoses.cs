namespace MissingAnimations.Data.Dive {
    // The dive's keys: {time, pitch, 11 directions × xyz} in Body.Write's slot order (right then left:
    // upper arms, forearms, thighs, shins, feet, then the neck), in the visual's space. Placeholder art.
    internal static class Poses {
        // Both sides get the same direction; Body.Write mirrors x for the left.
        static float[] K(float time, float pitch, float[] arm, float[] fore, float[] thigh, float[] shin, float[] foot, float[] neck) {
            float[] k = new float[35];
            k[0] = time; k[1] = pitch;
            float[][] parts = { arm, fore, thigh, shin, foot };
            for (int s = 0; s < 10; s++) for (int j = 0; j < 3; j++) k[2 + s * 3 + j] = parts[s / 2][j];
            for (int j = 0; j < 3; j++) k[32 + j] = neck[j];
            return k;
        }

        // Crouched with arms back, then arms reaching forward, then streamlined overhead head first.
        internal static readonly float[][] Leap = {
            K(0f, 0f, new[] { .2f, -1f, -.3f }, new[] { .1f, -1f, -.2f }, new[] { .05f, -1f, .35f }, new[] { 0f, -1f, -.3f }, new[] { 0f, -.3f, 1f }, new[] { 0f, 1f, .15f }),
            K(.45f, 40f, new[] { .1f, .4f, 1f }, new[] { .05f, .5f, 1f }, new[] { 0f, -1f, -.1f }, new[] { 0f, -1f, -.15f }, new[] { 0f, -.8f, .6f }, new[] { 0f, 1f, .3f }),
            K(1.2f, 120f, new[] { .05f, 1f, .15f }, new[] { 0f, 1f, .1f }, new[] { 0f, -1f, 0f }, new[] { 0f, -1f, 0f }, new[] { 0f, -1f, .2f }, new[] { 0f, 1f, .1f }),
        };

        // Under water: streamlined, then gliding level with the arms opening.
        internal static readonly float[][] Submerged = {
            K(0f, 150f, new[] { .05f, 1f, .15f }, new[] { 0f, 1f, .1f }, new[] { 0f, -1f, 0f }, new[] { 0f, -1f, 0f }, new[] { 0f, -1f, .2f }, new[] { 0f, 1f, .1f }),
            K(.6f, 120f, new[] { .05f, 1f, .2f }, new[] { 0f, 1f, .15f }, new[] { 0f, -1f, -.05f }, new[] { 0f, -1f, -.1f }, new[] { 0f, -1f, .2f }, new[] { 0f, 1f, .2f }),
            K(1.6f, 90f, new[] { .5f, .6f, .4f }, new[] { .3f, .7f, .5f }, new[] { .05f, -1f, 0f }, new[] { 0f, -1f, -.2f }, new[] { 0f, -1f, .3f }, new[] { 0f, 1f, .4f }),
        };
    }
}
