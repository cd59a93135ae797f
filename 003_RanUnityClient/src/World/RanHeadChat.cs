using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace RanUnityClient.World
{
	public class RanHeadChat : MonoBehaviour
	{
		const float VisibleTime = 8f;
		const float FadeTime = 0.8f;

		static Font defaultFont;
		Text uiText;
		Image plate;
		RectTransform rect, plateRect;
		Vector3 baseScale;
		Coroutine fadeRoutine;
		Camera cam;

		void Awake()
		{
			if (defaultFont == null)
			{
				defaultFont = UI.RanFont.Main
					?? Font.CreateDynamicFontFromOSFont("Arial", 14);
			}
		}

		/// Called from the client: show a chat bubble above target's head.
		public static void ShowBubble(Transform target, string speaker,
			Color nameColor, string message, Color messageColor)
		{
			if (target == null || string.IsNullOrEmpty(message)) return;
			if (RanLastSurvivorClient.HideNames) return;     // player hides names
			// Inactive children are included, so a target keeps the single bubble made here. A new
			// message reuses it and restarts its fade.
			RanHeadChat h = target.GetComponentInChildren<RanHeadChat>(true);
			if (h == null)
			{
				GameObject go = new GameObject("HeadChatBubble");
				go.transform.SetParent(target, false);
				// Head height from the renderers' own bounds.
				go.transform.localPosition = new Vector3(
					0f, HeadHeightOf(target) * 1.2f, 0f);
				h = go.AddComponent<RanHeadChat>();
				h.SetupUI();
			}
			h.AnchorAboveNamePlate(target);
			h.Display(speaker, nameColor, message, messageColor);
		}

		// World-space name plate: an "Overhead" node holding a "Name" TextMesh
		// and a "NameBg" backing.
		static bool FindNamePlate(Transform root, out TextMesh name, out Transform plate)
		{
			name = null; plate = null;
			// Only an "Overhead" node that has both a Name and a NameBg child counts.
			foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
			{
				if (t.name != "Overhead") continue;
				Transform n = t.Find("Name"), b = t.Find("NameBg");
				if (n == null || b == null) continue;
				name = n.GetComponent<TextMesh>();
				plate = b;
				return name != null;
			}
			return false;
		}

		// Move the bubble just above the top of the name plate, when one is found.
		void AnchorAboveNamePlate(Transform target)
		{
			Transform np; float ns, topY, tail; TextMesh tm;
			if (!FindNamePlate(target, out tm, out np)) return;
			ns = np.lossyScale.y;
			topY = np.position.y + ns * 0.5f;
			// NameBg is taken as one unit tall, so its top edge is half its world y scale above
			// its centre. Example: y 30 and scale 2 give a top of 31 and an anchor at 31.7.
			tail = target.InverseTransformPoint(new Vector3(
				target.position.x, topY + ns * 0.35f, target.position.z)).y;
			// A result of 1 or less keeps the head-height position set at creation.
			if (tail > 1f) transform.localPosition = new Vector3(0f, tail, 0f);
		}

		/// Height the bubble should float above, read off the character's
		/// own renderer bounds; falls back to 20 when nothing reaches above 1.
		static float HeadHeightOf(Transform root)
		{
			float top = 0f;
			foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
			{
				float h = r.bounds.max.y - root.position.y;
				if (h > top) top = h;
			}
			return top > 1f ? top : 20f;
		}

		void SetupUI()
		{
			// Mesh-space cell size: estimated from the head height, or taken
			// from the name plate's own character size when one is found.
			float nameMesh = HeadHeightOf(transform.parent != null ? transform.parent : transform);
			// Example: a head height of 20 gives 64 × 0.18 × 0.1 × 1.15 ≈ 1.32. A name plate
			// characterSize of 0.2 gives 1.28 instead.
			float cellMesh = 64f * (nameMesh * 0.009f) * 0.1f * 1.15f;
			if (FindNamePlate(transform.parent != null ? transform.parent : transform,
			                  out TextMesh np, out _))
				cellMesh = 64f * np.characterSize * 0.1f;
			GameObject go = gameObject;
			Canvas canvas = go.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.WorldSpace;
			canvas.sortingOrder = 100;
			go.AddComponent<CanvasGroup>().blocksRaycasts = false;

			rect = GetComponent<RectTransform>();
			rect.pivot = new Vector2(0.5f, 0f);   // bottom-centre: grows upward only
			// The world size comes off the scale only, never the pixel size.
			rect.localScale = Vector3.one * (cellMesh / 32f);
			// LateUpdate multiplies this stored base every frame, so the distance factor never
			// compounds.
			baseScale = rect.localScale;

			// Backing plate behind the text.
			GameObject plateGo = new GameObject("Plate", typeof(RectTransform), typeof(Image));
			plateGo.transform.SetParent(rect, false);
			plateRect = (RectTransform)plateGo.transform;
			plateRect.anchorMin = Vector2.zero;   // anchor to FULL bubble; see Display()
			plateRect.anchorMax = Vector2.one;
			plateRect.offsetMin = Vector2.zero;
			plateRect.offsetMax = Vector2.zero;
			plate = plateGo.GetComponent<Image>();
			plate.sprite = UI.Hud.RanHudSkin.RectButton;
			// Sliced fill so the sprite's border keeps its size.
			plate.type = Image.Type.Sliced;
			plate.color = new Color(1, 1, 1, 0.96f);
			plate.raycastTarget = false;

			GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
			textGo.transform.SetParent(plateRect, false);
			RectTransform tr = (RectTransform)textGo.transform;
			tr.anchorMin = Vector2.zero;
			tr.anchorMax = Vector2.one;
			// 10px side / 6px vertical inset inside the plate.
			tr.offsetMin = new Vector2(10, 6);
			tr.offsetMax = new Vector2(-10, -6);

			uiText = textGo.GetComponent<Text>();
			uiText.font = UI.RanFont.Main;
			uiText.fontSize = 32;
			uiText.alignment = TextAnchor.MiddleCenter;
			// Neither direction wraps, so preferredWidth and preferredHeight measure the whole
			// text block for SizeBubble.
			uiText.horizontalOverflow = HorizontalWrapMode.Overflow;
			uiText.verticalOverflow = VerticalWrapMode.Overflow;
			uiText.supportRichText = true;
			uiText.raycastTarget = false;
			// Dark text on the light plate.
			uiText.color = new Color(0.10f, 0.10f, 0.12f);
		}

		void SizeBubble()
		{
			if (uiText == null || rect == null) return;
			// 10px side insets + 6px top/bottom inset.
			const float padW = 10f, padH = 6f;
			// The plate fills the bubble and the text is inset by the same pads, so the text area
			// equals its preferred size. Example: 200×40 text gives a 220×52 bubble.
			rect.sizeDelta = new Vector2(
				uiText.preferredWidth + padW * 2f,
				uiText.preferredHeight + padH * 2f);
		}

		void Display(string speaker, Color nameColor, string message, Color messageColor)
		{
			if (uiText != null)
			{
				// Strip and neutralise rich-text tags in the user text before
				// applying the display colours.
				string nameHex = ColorUtility.ToHtmlStringRGB(nameColor);
				string msgHex = ColorUtility.ToHtmlStringRGB(messageColor);
				// Cleaned first so the user text ends up inside the colour tags added below.
				message = RanChatManager.NeutraliseRich(RanChatManager.StripRichTags(message));
				speaker = RanChatManager.NeutraliseRich(RanChatManager.StripRichTags(speaker));
				// With no speaker, only the message line is shown.
				uiText.text = string.IsNullOrEmpty(speaker)
					? "<color=#" + msgHex + ">" + message + "</color>"
					: "<color=#" + nameHex + ">" + speaker + "</color>" +
					  "\n<color=#" + msgHex + ">" + message + "</color>";
			}
			SizeBubble();
			// A routine left running would still destroy the bubble on its old schedule and cut
			// the new message short.
			if (fadeRoutine != null) StopCoroutine(fadeRoutine);
			fadeRoutine = StartCoroutine(FadeSequence());
		}

		void SetAlpha(float a)
		{
			CanvasGroup g = GetComponent<CanvasGroup>();
			if (g != null) g.alpha = a;
		}

		IEnumerator FadeSequence()
		{
			SetAlpha(1f);
			yield return new WaitForSeconds(VisibleTime);
			float t = 0f;
			while (t < FadeTime)
			{
				t += Time.deltaTime;
				// Lerp clamps t / FadeTime to 1, so the last step lands on alpha 0 even when t
				// overshoots.
				SetAlpha(Mathf.Lerp(1f, 0f, t / FadeTime));
				yield return null;
			}
			// The whole bubble goes, and the next ShowBubble on this target builds a new one.
			Destroy(gameObject);
		}

		void LateUpdate()
		{
			// Scale with camera distance, clamped so far bubbles stay readable.
			if (rect != null && baseScale.x > 0f)
			{
				Camera camS = cam != null ? cam : Camera.main;
				if (camS != null)
				{
					float dist = Vector3.Distance(camS.transform.position, rect.position);
					// Up to 55 units away the base scale holds, 110 units doubles it, and from 121
					// on it stays at 2.2×.
					rect.localScale = baseScale * Mathf.Clamp(dist / 55f, 1f, 2.2f);
				}
			}
			if (cam == null)
			{
				cam = Camera.main;
				if (cam == null) return;
			}
			// Copying the camera's rotation lays the bubble parallel to the view plane; it does
			// not turn toward the camera position.
			transform.rotation = cam.transform.rotation;
		}
	}
}
