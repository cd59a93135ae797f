/*
 * Exposes the gameword table, with a second source passed in: Get falls back to the key on null,
 * and GetOrNull returns null.
 */
using UnityEngine;

namespace RanUnityClient.World {
public static class RanGameWord
{
  static readonly RanStringTable Table = new RanStringTable(
    "Data/gameword", "Data/gameword_override");
  public static string Get(string key, int index = 0) { return Table.Get(key, index) ?? key; }
  public static string GetOrNull(string key, int index = 0) { return Table.Get(key, index); }
}
}
