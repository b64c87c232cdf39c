using System.Collections.Generic;
using UnityEngine;

namespace HatHunt
{
    /// <summary>
    /// Moves a vendor figure built by HatVisuals.BuildVendor: the "head" pivot turns toward LookAt,
    /// Greet waves the "armR" pivot, and the head bobs while Voice plays.
    /// </summary>
    public class VendorRig : MonoBehaviour
    {
        public Transform Head;
        /// <summary>What the head turns to; null looks straight ahead.</summary>
        public Transform LookAt;
        public AudioSource Voice;
        Transform arm;
        Quaternion headRest, armRest;
        float yaw, pitch;
        /// <summary>Seconds into the wave; below zero when not greeting.</summary>
        float greetT = -1f;
        const float GreetTime = 1.2f;

        public void Init(Dictionary<string, Transform> parts)
        {
            parts.TryGetValue("head", out Head);
            parts.TryGetValue("armR", out arm);
            if (Head != null) headRest = Head.localRotation;
            if (arm != null) armRest = arm.localRotation;
        }

        public void Greet()
        {
            greetT = 0f;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            float wantYaw = 0f, wantPitch = 0f;
            if (Head != null && LookAt != null)
            {
                // the target in the head's resting frame: yaw about up, pitch down positive,
                // clamped to what a neck can do
                Vector3 d = Quaternion.Inverse(headRest) * Head.parent.InverseTransformDirection(LookAt.position - Head.position);
                wantYaw = Mathf.Clamp(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -70f, 70f);
                wantPitch = Mathf.Clamp(-Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, -30f, 35f);
            }
            // eases about 5 per second toward the target
            float k = Mathf.Min(1f, dt * 5f);
            yaw = Mathf.Lerp(yaw, wantYaw, k);
            pitch = Mathf.Lerp(pitch, wantPitch, k);

            float nod = 0f;
            if (greetT >= 0f)
            {
                greetT += dt;
                // The arm rises in the first quarter second, waves, and drops in the last.
                float up = Mathf.Clamp01(Mathf.Min(greetT, GreetTime - greetT) / 0.25f);
                if (arm != null)
                    arm.localRotation = armRest * Quaternion.Euler(0f, 0f, up * (140f + 20f * Mathf.Sin(greetT * 16f)));
                nod = Mathf.Sin(greetT / GreetTime * Mathf.PI) * 10f;
                if (greetT >= GreetTime)
                {
                    greetT = -1f;
                    if (arm != null) arm.localRotation = armRest;
                }
            }
            // a small bob while speaking
            if (Voice != null && Voice.isPlaying) nod += Mathf.Sin(Time.time * 12f) * 3f;
            if (Head != null) Head.localRotation = headRest * Quaternion.Euler(pitch + nod, yaw, 0f);
        }
    }
}
