using UnityEngine;

namespace HatHunt
{
    /// <summary>
    /// The shop window's portrait: the current vendor's figure on its own PreviewStage, framed
    /// head and shoulders and looking into the camera.
    /// </summary>
    public class VendorPortrait
    {
        static readonly Vector3 StagePos = new Vector3(180f, 9000f, 0f);
        PreviewStage stage;
        VendorRig rig;
        VendorId shown = (VendorId)255;

        public RenderTexture Texture => stage.Texture;
        public bool Active { set => stage.Active = value; }

        public static VendorPortrait Create()
        {
            var p = new VendorPortrait();
            p.stage = PreviewStage.Create("VendorPortrait", StagePos, 256, 256, false);
            // closer than the stage's own framing, on the face that Sync lowers to y 0.22
            Transform cam = p.stage.Cam.transform;
            cam.localPosition = new Vector3(0f, 0.32f, 1.1f);
            cam.LookAt(p.stage.Root.transform.TransformPoint(new Vector3(0f, 0.2f, 0f)));
            return p;
        }

        /// <summary>Builds the figure of the vendor the shop shows (Vendors.Current) when it changed.</summary>
        public void Sync()
        {
            VendorId id = Vendors.Current;
            if (id == shown && rig != null) return;
            if (rig != null) Object.Destroy(rig.gameObject);
            shown = id;
            // The figure's face is about 1.62 up, so it stands 1.4 down, through the room's floor.
            rig = HatVisuals.BuildVendor(id, stage.Turntable, new Vector3(0f, -1.4f, 0f), Quaternion.Euler(0f, -12f, 0f));
            if (rig != null) rig.LookAt = stage.Cam.transform;
        }
    }
}
