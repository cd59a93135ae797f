/*
 * Exposes the gameexttext table, which has no second source: Get falls back to the key on null,
 * GetOrNull returns null, and GetParagraph passes straight to the table.
 */
using UnityEngine;

namespace RanUnityClient.World {
public static class RanGameExtText
{
  static readonly RanStringTable Table = new RanStringTable(
    "Data/gameexttext", null);
  public static string Get(string key, int index = 0) { return Table.Get(key, index) ?? key; }
  public static string GetOrNull(string key, int index = 0) { return Table.Get(key, index); }
  public static string GetParagraph(string key) { return Table.GetParagraph(key); }
}
}
