/*
 * Exposes the comment string table: Get falls back to the key itself when the lookup yields null,
 * while GetOrNull passes null through.
 */
using UnityEngine;

namespace RanUnityClient.World {
public static class RanComment
{
  static readonly RanStringTable Table = new RanStringTable(
    "Data/comment", "Data/comment_override");
  public static string Get(string key, int index = 0) { return Table.Get(key, index) ?? key; }
  public static string GetOrNull(string key, int index = 0) { return Table.Get(key, index); }
}
}
