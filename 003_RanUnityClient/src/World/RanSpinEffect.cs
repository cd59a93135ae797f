using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The spin and drift an effect node declares in its own .egp record, applied
    /// every frame on top of the node's own place and rotation:
    ///
    ///   * nothing moves before <see cref="BeginTime"/> has elapsed;
    ///   * each non-zero spin rate turns the node about its axis, starting from a
    ///     random angle rolled on enable;
    ///   * with USERANDROTATE set, a random fixed tilt (also rolled on enable) is
    ///     added on top;
    ///   * a non-zero velocity moves the node from its starting position.
    /// </summary>
    public sealed class RanSpinEffect : MonoBehaviour
    {
        [Tooltip("m_dwFlag - only USERANDROTATE is read here.")]
        public uint Flag;

        [Tooltip("m_fRotateAngelX/Y/Z - RADIANS per second, exactly as the .egp stores them.")]
        public Vector3 SpinRates;

        [Tooltip("m_vVelocity - drift in the node's own space, units per second.")]
        public Vector3 Velocity;

        [Tooltip("m_fGBeginTime - the spin and the drift do not start before this.")]
        public float BeginTime;

        private float phase;
        private Vector3 setting;
        private Vector3 basePosition;
        private Quaternion baseRotation;
        private float age;

        void OnEnable()
        {
            // The random starting angle and the random tilt are rolled once per enable.
            phase = UnityEngine.Random.Range(0, 36) * 0.1f;
            // Each tilt is 0 to 3.13 radians in steps of 0.01, always below pi.
            setting = new Vector3(
                UnityEngine.Random.Range(0, 314) / 100f,
                UnityEngine.Random.Range(0, 314) / 100f,
                UnityEngine.Random.Range(0, 314) / 100f);
            age = 0f;
            // The node already carries its own place and rotation; the spin goes on top of that.
            basePosition = transform.localPosition;
            baseRotation = transform.localRotation;
        }

        void OnDisable()
        {
            // Put the node back on its own place and rotation, so the next enable starts from them.
            transform.localPosition = basePosition;
            transform.localRotation = baseRotation;
        }

        void Update()
        {
            age += Time.deltaTime;
            var t = age - BeginTime;
            // Before BeginTime the node holds its base position, but it is still turned by the
            // random phase on each spinning axis.
            if (t < 0f) t = 0f;

            // Example: Velocity (0, 1, 0) with t = 2 puts the node 2 units above its base.
            transform.localPosition = Velocity.sqrMagnitude > 0f ? basePosition + Velocity * t : basePosition;

            Quaternion rotation = Quaternion.identity;
            // The rates are radians, while AngleAxis takes degrees. All three axes share the same
            // phase, and they compose in X, Y, Z order.
            if (SpinRates.x != 0f) rotation = Quaternion.AngleAxis((t * SpinRates.x + phase) * Mathf.Rad2Deg, Vector3.right);
            if (SpinRates.y != 0f) rotation *= Quaternion.AngleAxis((t * SpinRates.y + phase) * Mathf.Rad2Deg, Vector3.up);
            if (SpinRates.z != 0f) rotation *= Quaternion.AngleAxis((t * SpinRates.z + phase) * Mathf.Rad2Deg, Vector3.forward);

            if ((Flag & UseRandRotate) != 0)
            {
                rotation *= Quaternion.AngleAxis(setting.x * Mathf.Rad2Deg, Vector3.right);
                rotation *= Quaternion.AngleAxis(setting.y * Mathf.Rad2Deg, Vector3.up);
                rotation *= Quaternion.AngleAxis(setting.z * Mathf.Rad2Deg, Vector3.forward);
            }

            // The spin sits on the left of the base rotation, so it turns about the parent's axes,
            // not the node's already-rotated ones.
            transform.localRotation = rotation * baseRotation;
        }

        public const uint UseRandRotate = 0x00000001;
    }
}
