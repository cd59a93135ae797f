/*
 * Shows a promotional picture popup once per session, fetched from a web API. Prefetch creates a
 * persistent Runner whose Fetch coroutine fills the shared static data and texture: first the JSON
 * reply, then the image. Runner.Update polls every half second and calls Show once the texture
 * exists, the mobile HUD is present and no loading screen is showing. Show builds an overlay
 * canvas, and its close button records the hide-for-today choice, keyed by popup id and the UTC+7
 * date, before destroying the canvas and texture. A popup already hidden for today is never
 * downloaded.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;

// "ข้อความในเกม" = promo popup panel for logged-in players, hideable for the rest of the (Thai) day.
namespace RanUnityClient.World {
public static class RanGamePopup {
  const string ApiUrl = "https://popup-service.example/api/gamepopup";
  /// <summary>
  /// Applies only to the API request; the image download uses its own 20 second timeout.
  /// </summary>
  const int TimeoutSeconds = 8;

  // One fetch for the whole session; the popup shows once the HUD is up and no loading screen shows.
  public static void Prefetch() {
    // started is set before the lite recovery check, so even a skipped session never retries the
    // fetch.
    if (started) return;
    started = true;
    if (RanPage.IsLite && RanPage.Recovery) return;
    // DontDestroyOnLoad keeps the Runner, with its coroutine and polling, alive across scene
    // loads.
    var go = new GameObject("RanGamePopup"); Object.DontDestroyOnLoad(go);
    runner = go.AddComponent<Runner>();
    runner.StartCoroutine(runner.Fetch());
  }

  static bool started, shown;
  static Reply data; static Texture2D texture;
  static Runner runner;

  static string TodayThai {
    // Shifts UTC by seven hours, so 20:00 UTC already counts as the next day's date.
    get { return (System.DateTime.UtcNow + System.TimeSpan.FromHours(7)).ToString("yyyyMMdd"); }
  }
  const string PrefHide = "ran.gamepopup.hide";
  /// <summary>
  /// The single stored entry is "id|date", and only an exact match hides; a new id or a new day
  /// shows the popup again. A PlayerPrefs exception counts as not hidden.
  /// </summary>
  static bool HiddenToday(string id) {
    try { return PlayerPrefs.GetString(PrefHide, "") == id + "|" + TodayThai; } catch { return false; }
  }
  static void HideToday(string id) {
    try { PlayerPrefs.SetString(PrefHide, id + "|" + TodayThai); PlayerPrefs.Save(); } catch {}
  }

  // One popup panel: full-screen shade, centered picture, close cross, and the checkbox.
  static void Show() {
    var font = RanFont.Main ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
    var root = new GameObject("RanGamePopupCanvas", typeof(RectTransform));
    var canvas = root.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 32600;
    var scaler = root.AddComponent<UnityEngine.UI.CanvasScaler>();
    scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920f, 845f);
    // With the match weight at 1 the canvas is always 845 units tall and its width follows the
    // screen aspect, which is what canvasW recomputes.
    scaler.matchWidthOrHeight = 1f;
    root.AddComponent<UnityEngine.UI.GraphicRaycaster>();

    var shade = Rect("Backdrop", root.transform); Stretch(shade);
    shade.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0.6f);

    // The whole banner is the picture (aspect kept), clickable when the API gave a link.
    float canvasW = 845f * Screen.width / Mathf.Max(1f, Screen.height);
    float texW = (float)texture.width / Mathf.Max(1, texture.height);
    float h = 625.3f, w = h * texW;
    // The picture is 625.3 tall by default; if that is wider than 90% of the canvas, it is shrunk
    // with its aspect kept. A 2000x500 texture gives w = 2501.2 > 1690, so w becomes 1690 and h
    // becomes 422.5.
    if (w > canvasW * 0.9f) { w = canvasW * 0.9f; h = w / texW; }
    var pic = Rect("Picture", root.transform);
    pic.sizeDelta = new Vector2(w, h); pic.anchoredPosition = new Vector2(0, 24f);
    pic.gameObject.AddComponent<UnityEngine.UI.RawImage>().texture = texture;
    // The link is made clickable unless platform rules hide top-ups and the link is a top-up URL.
    if (!string.IsNullOrEmpty(data.link) && !(RanPlatformRules.HideTopup && RanPlatformRules.IsTopupUrl(data.link))) {
      string href = data.link;
      pic.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(
          () => Application.OpenURL(href));
    }

    // "ไม่แสดงอีกในวันนี้" = a bare checkbox just under the picture, left-aligned with it.
    bool hideToday = false;
    var tgl = Rect("HideToday", root.transform);
    tgl.sizeDelta = new Vector2(360, 48);
    // The row is 360 wide and centred at -w/2 + 180, so its left edge meets the picture's left
    // edge; it sits 34 units below the picture's bottom, since the picture is centred at y = 24.
    tgl.anchoredPosition = new Vector2(-w * 0.5f + 180f, 24f - h * 0.5f - 34f);
    // Almost invisible, so the whole row still receives clicks for its Button.
    tgl.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0, 0, 0, 0.001f);
    var box = Rect("Box", tgl);
    box.sizeDelta = new Vector2(34, 34); box.anchoredPosition = new Vector2(-160f, 0);
    box.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0.1f, 0.1f, 0.12f, 0.95f);
    var bOl = box.gameObject.AddComponent<UnityEngine.UI.Outline>();
    bOl.effectColor = new Color(1f, 1f, 1f, 0.8f); bOl.effectDistance = new Vector2(2f, -2f);
    var tick = Rect("Tick", box); tick.sizeDelta = new Vector2(22, 22);
    var tickImg = tick.gameObject.AddComponent<UnityEngine.UI.Image>();
    tickImg.color = new Color(1f, 0.8f, 0.2f); tickImg.enabled = false;
    var tgLabel = Label(tgl, font, Tr.T("วันนี้ไม่แสดงอีก"), 26, TextAnchor.MiddleLeft);
    tgLabel.rectTransform.sizeDelta = new Vector2(300, 48);
    tgLabel.rectTransform.anchoredPosition = new Vector2(10f, 0f);
    // The choice lives only in this closure and is read only when the popup is closed.
    tgl.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => {
      hideToday = !hideToday; tickImg.enabled = hideToday;
    });

    // Close cross at the top-right corner of the picture.
    var close = Rect("Close", root.transform);
    close.sizeDelta = new Vector2(64, 64);
    close.anchoredPosition = new Vector2(w * 0.5f - 6, 24f + h * 0.5f - 6f);
    close.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0.78f, 0.1f, 0.12f, 1f);
    var cOl = close.gameObject.AddComponent<UnityEngine.UI.Outline>();
    cOl.effectColor = Color.white; cOl.effectDistance = new Vector2(2f, -2f);
    Label(close, font, "×", 44, TextAnchor.MiddleCenter).rectTransform.sizeDelta = new Vector2(64, 64);
    close.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => {
      // The hide choice is saved only on close; Fetch has already ensured that data.id is not
      // empty.
      if (hideToday) HideToday(data.id);
      Object.Destroy(root);
      // The texture is released; shown stays true, so Update never rebuilds the popup.
      if (texture != null) { Object.Destroy(texture); texture = null; }
    });
    Debug.Log("[GamePopup] shown id=" + data.id);
  }

  static RectTransform Rect(string name, Transform parent) {
    var go = new GameObject(name, typeof(RectTransform));
    go.transform.SetParent(parent, false);
    var rt = (RectTransform)go.transform;
    // Centred anchors and pivot make every anchoredPosition an offset from the parent's centre.
    rt.pivot = new Vector2(0.5f, 0.5f); rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
    return rt;
  }
  static void Stretch(RectTransform rt) {
    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
    rt.offsetMin = rt.offsetMax = Vector2.zero;
  }
  static UnityEngine.UI.Text Label(Transform parent, Font font, string text, int size,
                                   TextAnchor align) {
    var rt = Rect("Text", parent);
    var t = rt.gameObject.AddComponent<UnityEngine.UI.Text>();
    t.font = font;
    t.text = text; t.fontSize = size; t.alignment = align;
    // Labels ignore raycasts so clicks reach the parent's Button.
    t.color = Color.white; t.raycastTarget = false;
    t.horizontalOverflow = HorizontalWrapMode.Overflow;
    t.verticalOverflow = VerticalWrapMode.Overflow;
    var outline = rt.gameObject.AddComponent<UnityEngine.UI.Outline>();
    outline.effectColor = new Color(0, 0, 0, 0.9f);
    outline.effectDistance = new Vector2(2f, -2f);
    return t;
  }

  /// <summary>
  /// Field names must match the JSON keys for JsonUtility: on enables the popup, url is the image
  /// and link is the click target.
  /// </summary>
  [System.Serializable] class Reply { public bool on; public string id; public string url; public string link; }

  sealed class Runner : MonoBehaviour {
    float nextCheck;
    void Update() {
      // Uses unscaled time, so the half-second polling continues while the time scale is zero.
      if (shown || texture == null || Time.unscaledTime < nextCheck) return;
      nextCheck = Time.unscaledTime + 0.5f;
      if (RanHudMobile.Instance == null || RanLoadingScreen.IsShowing) return;
      // shown is set before Show runs, so the popup is built at most once.
      shown = true; Show();
    }
    public IEnumerator Fetch() {
      using (var w = UnityWebRequest.Get(ApiUrl)) {
        w.timeout = TimeoutSeconds;
        yield return w.SendWebRequest();
        // A failed API request ends the fetch silently, so texture stays null and nothing is
        // shown.
        if (w.result != UnityWebRequest.Result.Success) yield break;
        try { data = JsonUtility.FromJson<Reply>(w.downloadHandler.text); }
        catch (System.Exception e) { Debug.LogWarning("[GamePopup] parse: " + e.Message); yield break; }
      }
      if (data == null || !data.on || string.IsNullOrEmpty(data.url)) yield break; // not running
      // Without an id the image URL stands in, so uploading a new image resets any earlier
      // hide-for-today choice.
      if (string.IsNullOrEmpty(data.id)) data.id = data.url; // url changes per upload => a new id again
      if (HiddenToday(data.id)) yield break; // player ticked "ไม่แสดงอีก" earlier today
      using (var w = UnityWebRequest.Get(data.url)) {
        w.timeout = 20;
        yield return w.SendWebRequest();
        if (w.result != UnityWebRequest.Result.Success) {
          Debug.LogWarning("[GamePopup] image " + data.url + ": " + w.error); yield break;
        }
        // A 2x2 placeholder that LoadImage resizes; passing true marks it non-readable once
        // loaded.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (tex.LoadImage(w.downloadHandler.data, true)) texture = tex;
        else {
          Object.Destroy(tex);
          Debug.LogWarning("[GamePopup] ถอดรูปไม่ได้ (ต้องเป็น jpg/png): " + data.url);
        }
      }
    }
  }
}
}
