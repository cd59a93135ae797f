using UnityEngine;

namespace RanUnityClient.Data
{
    /// <summary>
    /// The runtime object the start creates for the client's data readers. No part of the
    /// client asks it for anything yet.
    /// </summary>
    public class RccReader : MonoBehaviour
    {
    }
}
