/*
 * Animates a water mesh by adding two UV offsets each visible frame and pushing them to the
 * renderer through one MaterialPropertyBlock. The same block also carries a reflection tint taken
 * from the fog settings. Awake caches the renderer and block and sets the tint once; Update
 * advances both scroll vectors.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>ผิวน้ำเคลื่อน: เลื่อน UV สองชั้นเป็นวงช้าๆ ผ่าน MaterialPropertyBlock ให้ดูเหมือนน้ำไหล
    /// และตั้งสีสะท้อนตามสีหมอก</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class RanWaterSurface : MonoBehaviour
    {
        private static readonly int Scroll1Id = Shader.PropertyToID("_Scroll1");
        private static readonly int Scroll2Id = Shader.PropertyToID("_Scroll2");
        private static readonly int ReflectId = Shader.PropertyToID("_ReflectColor");
        private const float DefaultSpeed = 0.1f;

        [SerializeField] private float velocity = 0.6f;   // ความเร็วการเลื่อน
        public void Configure(float vel) => velocity = vel;
        private MeshRenderer meshRenderer;
        private MaterialPropertyBlock block;
        private float time;
        private Vector2 scroll1, scroll2;

        /// <summary>ตั้ง _ReflectColor: มีหมอกใช้สีหมอกผสมขาวเล็กน้อย ไม่มีหมอกใช้สีฟ้าเทาคงที่</summary>
        private void ApplyReflection()
        {
            if (meshRenderer == null) return;
            // Reading the renderer's current block first keeps any other properties already set on
            // it.
            meshRenderer.GetPropertyBlock(block);
            block.SetColor(ReflectId, RenderSettings.fog
                ? Color.Lerp(RenderSettings.fogColor, Color.white, 0.15f)
                : new Color(0.66f, 0.72f, 0.78f));
            meshRenderer.SetPropertyBlock(block);
        }

        private void Awake()
        {
            meshRenderer = GetComponent<MeshRenderer>();
            block = new MaterialPropertyBlock();      // ไม่สร้าง material ใหม่ต่อชิ้น
            ApplyReflection();
        }

        private void Update()
        {
            if (meshRenderer == null || block == null) return;
            // While hidden, both time and the offsets are paused, so the flow resumes where it
            // stopped.
            if (!meshRenderer.isVisible) return;      // มองไม่เห็นก็ไม่ต้องเลื่อน
            float dt = Time.deltaTime;
            time += dt;
            float phase = time * DefaultSpeed;
            float scale = dt * DefaultSpeed;
            // Each frame's step points along a circle at angle time*0.1, with length
            // deltaTime*0.1*velocity. At velocity 0.6 and 60 fps, that is about 0.001 per frame.
            // The second layer runs a quarter turn (π/2) ahead.
            Vector2 d1 = new Vector2(Mathf.Sin(phase), Mathf.Cos(phase)) * (scale * velocity);
            Vector2 d2 = new Vector2(Mathf.Sin(phase + Mathf.PI / 2f), Mathf.Cos(phase + Mathf.PI / 2f)) * (scale * velocity);
            scroll1 += d1;
            scroll2 += d2;
            block.SetVector(Scroll1Id, scroll1);
            block.SetVector(Scroll2Id, scroll2);
            meshRenderer.SetPropertyBlock(block);
        }
    }
}
