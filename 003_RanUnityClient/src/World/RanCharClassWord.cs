using UnityEngine;

namespace RanUnityClient.World {
public static class RanCharClassWord
{
  // Class index -> class group (0..9); -1 for an unknown index.
  public static int GroupIndex(int emCharIndex)
  {
    // Class indices pair into groups, so 0 and 6 share group 0 and 4 and 5 share group 4.
    switch (emCharIndex) {
      case 0: case 6:  return 0;
      case 1: case 7:  return 1;
      case 2: case 8:  return 2;
      case 3: case 9:  return 3;
      case 4: case 5:  return 4;
      case 10: case 11:return 5;
      case 12: case 13:return 6;
      case 14: case 15:return 7;
      case 16: case 17:return 8;
      case 18: case 19:return 9;
      default: return -1;
    }
  }
  // Short class word from gameword WB_CLUB_BASIC_INFO_CLASS; "?" for an unknown index.
  public static string Abbrev(int emCharIndex)
  {
    int g = GroupIndex(emCharIndex);
    // The group is the index into the WB_CLUB_BASIC_INFO_CLASS entry.
    return g >= 0 ? RanGameWord.Get("WB_CLUB_BASIC_INFO_CLASS", g) : "?";
  }
  static string GunTag(int emCharIndex)
  {
    // Only indices 10 and 11 get the gun suffix.
    return emCharIndex == 10 || emCharIndex == 11 ? Tr.Pick(" (ปืน)", " (Gun)") : string.Empty;
  }
  // Full class name per class index; an empty entry yields an empty name.
  static readonly string[] FullNames = { "นักหมัด", "นักดาบ", "นักธนู", "นักเวทย์", "เอ็กตรีม", "เอ็กตรีม", "นักหมัด", "นักดาบ", "นักธนู", "นักเวทย์", "นักวิทยาศาสตร์", "นักวิทยาศาสตร์", "นินจา", "นินจา", "นักมายากล", "นักมายากล", "", "", "", "" };
  // CLASS_NAME_NO_SEX index per class (gameword), with FullNames the fallback.
  static readonly int[] CreationWordIndex = { 0, 1, 2, 3, 4, 4, 0, 1, 2, 3, 5, 5, 6, 6, 7, 7, -1, -1, -1, -1 };
  /// <summary>
  /// FullNames and CreationWordIndex must stay the same length (20), because only FullNames is
  /// bounds-checked.
  /// </summary>
  public static string Full(int emCharIndex)
  {
    if (emCharIndex < 0 || emCharIndex >= FullNames.Length) return string.Empty;
    string fallback = FullNames[emCharIndex];
    // Empty entries (16 to 19) return an empty name without trying the gameword table.
    if (string.IsNullOrEmpty(fallback)) return string.Empty;
    int w = CreationWordIndex[emCharIndex];
    if (w >= 0) {
      string fromGame = RanGameWord.GetOrNull("CLASS_NAME_NO_SEX", w);
      // The gameword name wins over the built-in fallback, and the gun suffix is added to either.
      if (!string.IsNullOrEmpty(fromGame)) return fromGame + GunTag(emCharIndex);
    }
    return Tr.T(fallback) + GunTag(emCharIndex);
  }
}
}
