using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Makes the InputField beside it a password field: the typed text is kept, and shown
    /// masked.
    /// </summary>
    [RequireComponent(typeof(InputField))]
    public sealed class RanMaskedPasswordField : MonoBehaviour
    {
        private void Awake()
        {
            InputField field = GetComponent<InputField>();
            if (field == null) return;
            // The Password content type also sets the masked input type.
            field.contentType = InputField.ContentType.Password;
        }
    }
}
