// Stand-in for the Unity engine (not the engine): the host's UI and input calls (Click, Drag, Type, PressKey, Tree) and the UI's frame hooks.
using System.Collections.Generic;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>Presses the active object at a path (first name: a root, or else any active
        /// object of that name; then active children by name) as a left click of the mouse would:
        /// pointer enter, down, up, click, exit, each sent to the first object up the hierarchy that
        /// handles it. So a Button invokes onClick when it is interactable and a Toggle flips.
        /// An object of the world (under no canvas) is also tapped with the mouse's left button.
        /// False when no active object is at the path.</summary>
        public static bool Click(string path)
        {
            GameObject go = FindActive(path);
            if (go == null) return false;
            EventSystem es = EventSystem.current;
            Vector2 at = ScreenCenter(go);
            InputState.MousePosition = at;
            var data = new PointerEventData(es)
            {
                button = PointerEventData.InputButton.Left,
                pointerId = PointerEventData.kMouseLeftId,
                position = at,
                pressPosition = at,
            };

            var entered = new List<GameObject>();
            for (Transform t = go.transform; t != null; t = t.parent) entered.Add(t.gameObject);
            foreach (GameObject e in entered) ExecuteEvents.Execute(e, data, ExecuteEvents.pointerEnterHandler);

            // A press on something other than the selected control deselects it (a focused field ends its edit).
            if (es != null && ExecuteEvents.GetEventHandler<ISelectHandler>(go) != es.currentSelectedGameObject)
                es.SetSelectedGameObject(null, data);

            GameObject pressed = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            data.pointerPress = pressed != null ? pressed : clickHandler;
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            // The click goes to the click handler found at the press, if the release finds the same one.
            if (clickHandler != null && clickHandler == ExecuteEvents.GetEventHandler<IPointerClickHandler>(go))
                ExecuteEvents.Execute(clickHandler, data, ExecuteEvents.pointerClickHandler);
            data.pointerPress = null;

            foreach (GameObject e in entered) ExecuteEvents.Execute(e, data, ExecuteEvents.pointerExitHandler);
            // An object of the world (under no canvas) is clicked with the mouse at its place on screen:
            // the left button is down for the next frame and up in the one after.
            if (go.GetComponentInParent<Canvas>() == null) PressKey(KeyCode.Mouse0);
            return true;
        }

        /// <summary>Drags the object at one path onto the object at another with the left mouse
        /// button: begin drag at the first's middle (the handler found up from it), drag, and end
        /// drag at the second's middle. False when a path has no active object or nothing takes the drag.</summary>
        public static bool Drag(string fromPath, string toPath)
        {
            GameObject from = FindActive(fromPath), to = FindActive(toPath);
            GameObject handler = from != null ? ExecuteEvents.GetEventHandler<IBeginDragHandler>(from) : null;
            if (handler == null || to == null) return false;
            Vector2 start = ScreenCenter(from), end = ScreenCenter(to);
            var data = new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left,
                pointerId = PointerEventData.kMouseLeftId,
                position = start,
                pressPosition = start,
            };
            foreach (IBeginDragHandler h in handler.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(data);
            data.position = end;
            InputState.MousePosition = end;
            foreach (IDragHandler h in handler.GetComponents<IDragHandler>()) h.OnDrag(data);
            foreach (IEndDragHandler h in handler.GetComponents<IEndDragHandler>()) h.OnEndDrag(data);
            return true;
        }

        /// <summary>Types text into the InputField at a path (on that object, or the field that
        /// owns it) as a user would: onValueChanged as the text changes, then onEndEdit(text).
        /// False when there is no such field or it takes no input (inactive or not interactable).</summary>
        public static bool Type(string path, string text)
        {
            GameObject go = FindActive(path);
            if (go == null) return false;
            InputField field = go.GetComponent<InputField>() ?? go.GetComponentInParent<InputField>();
            return field != null && field.TypeText(text);
        }

        /// <summary>Holds a key (or mouse button) down for the next frame: that frame sees it
        /// pressed (GetKeyDown, wasPressedThisFrame, isPressed), the frame after sees it released.</summary>
        public static void PressKey(KeyCode key) { InputState.Press(InputState.Slot(key), 1); }

        /// <summary>Holds a key (or mouse button) down until it is let go (down = false).</summary>
        public static void HoldKey(KeyCode key, bool down)
        {
            if (down) InputState.Press(InputState.Slot(key), -1);
            else InputState.Release(InputState.Slot(key));
        }

        /// <summary>Moves the mouse pointer to a screen position (pixels, origin bottom left); the
        /// move is the mouse's delta in the next frame.</summary>
        public static void MoveMouse(Vector2 position)
        {
            InputState.MouseDelta += position - InputState.MousePosition;
            InputState.MousePosition = position;
        }

        /// <summary>The active objects below a path (the object itself first), or every active
        /// root; one per line, indented two spaces per depth: the name, then a Text's or TextMesh's "text", an
        /// InputField's [input: text], a Toggle's [on]/[off], a Button's [button] or [button, disabled].</summary>
        public static string Tree(string path = null)
        {
            var sb = new StringBuilder();
            if (string.IsNullOrEmpty(path))
            {
                foreach (GameObject root in RootObjects)
                    if (root.activeInHierarchy) Dump(root.transform, 0, sb);
            }
            else
            {
                GameObject go = FindActive(path);
                if (go != null) Dump(go.transform, 0, sb);
            }
            return sb.ToString();
        }

        private static void Dump(Transform t, int depth, StringBuilder sb)
        {
            GameObject go = t.gameObject;
            sb.Append(' ', depth * 2).Append(go.name);
            Text label = go.GetComponent<Text>();
            if (label != null && label.enabled) sb.Append(" \"").Append(OneLine(label.text)).Append('"');
            TextMesh worldLabel = go.GetComponent<TextMesh>();
            if (worldLabel != null) sb.Append(" \"").Append(OneLine(worldLabel.text)).Append('"');
            InputField field = go.GetComponent<InputField>();
            if (field != null)
            {
                string shown = field.IsPassword ? new string('*', field.text.Length) : field.text;
                sb.Append(" [input: ").Append(OneLine(shown)).Append(']');
            }
            Toggle toggle = go.GetComponent<Toggle>();
            if (toggle != null) sb.Append(toggle.isOn ? " [on]" : " [off]");
            Button button = go.GetComponent<Button>();
            if (button != null) sb.Append(button.IsInteractable() && button.enabled ? " [button]" : " [button, disabled]");
            sb.Append('\n');
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.gameObject.activeSelf) Dump(child, depth + 1, sb);
            }
        }

        private static string OneLine(string s)
        {
            return (s ?? string.Empty).Replace("\r", string.Empty).Replace("\n", "\\n");
        }

        /// <summary>The active object at a path: the first name among the active roots (else any
        /// active object of that name), each next name among the active children, trying every
        /// object of a repeated name; a next name ending in #n (from 1) takes only the n-th active
        /// child of that name, e.g. Item#4.</summary>
        internal static GameObject FindActive(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string[] names = path.Trim('/').Split('/');
            foreach (GameObject root in RootObjects)
            {
                if (!root.activeInHierarchy || root.name != names[0]) continue;
                GameObject found = Descend(root.transform, names, 1);
                if (found != null) return found;
            }
            foreach (GameObject go in AllObjects)
            {
                if (!go.activeInHierarchy || go.name != names[0] || go.transform.parent == null) continue;
                GameObject found = Descend(go.transform, names, 1);
                if (found != null) return found;
            }
            return null;
        }

        private static GameObject Descend(Transform at, string[] names, int index)
        {
            if (index == names.Length) return at.gameObject;
            string name = names[index];
            int hash = name.LastIndexOf('#'), nth = 0, seen = 0;
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out nth) && nth > 0) name = name.Substring(0, hash);
            else nth = 0;
            for (int i = 0; i < at.childCount; i++)
            {
                Transform child = at.GetChild(i);
                if (!child.gameObject.activeSelf || child.name != name || (nth > 0 && ++seen != nth)) continue;
                GameObject found = Descend(child, names, index + 1);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The screen point at the middle of an object's rect (its position when it has no rect).</summary>
        private static Vector2 ScreenCenter(GameObject go)
        {
            Vector3 world = go.transform is RectTransform rt ? rt.TransformPoint(rt.rect.center) : go.transform.position;
            // A world object with a collider is tapped at the collider's middle (a body's feet may not be on it).
            if (!(go.transform is RectTransform) && go.GetComponent<Collider>() is Collider body && body.enabled) world = body.bounds.center;
            Canvas canvas = go.GetComponentInParent<Canvas>();
            if (canvas == null && Camera.main != null) return Camera.main.WorldToScreenPoint(world);
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            return RectTransformUtility.WorldToScreenPoint(cam, world);
        }

        static partial void UiBeforeFrame()
        {
            Canvas.ForceUpdateCanvases();
            InputField.ProcessKeys();
        }

        static partial void UiEndOfFrame() { InputState.EndFrame(); }

        static partial void UiReset()
        {
            InputState.Clear();
            EventSystem.ResetAll();
            BaseRaycaster.All.Clear();
            Canvas.All.Clear();
        }
    }
}
