using UnityEngine;

namespace RanUnityClient.Data
{
    /// <summary>
    /// The runtime object the start creates to hold the client's data tables. No part of the
    /// client asks it for anything yet.
    /// </summary>
    public class DataManager : MonoBehaviour
    {
    }
}
