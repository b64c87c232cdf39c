/*
 * Jitters the object around its starting local position every frame along a small sine/cosine path
 * 0.004 units wide, phase-shifted per instance by a random seed.
 */
using System;
using BepInEx;
using UnityEngine;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace HatHunt
{
    public class HatWobble : MonoBehaviour
    {
        Vector3 basePos;
        float seed;
        void Start()
        {
            basePos = transform.localPosition;
            seed = UnityEngine.Random.value * 10f;
        }
        void Update()
        {
            transform.localPosition = basePos
                + new Vector3(Mathf.Sin(Time.time * 7f + seed), Mathf.Cos(Time.time * 5f + seed), 0f) * 0.004f;
        }
    }
}
