// Stand-in for the game: input locks, screen messages, the app launcher, popup dialogs and the UI master.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Flags]
public enum ControlTypes : ulong
{
    TOOLBAR = 1UL << 7,
    // The editor's controls, one bit each from 40 to 54.
    EDITOR_LOCK = 0x7FFFUL << 40,
    All = ulong.MaxValue
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string id) { lockStack[id] = locks; return locks; }
    public static void RemoveControlLock(string id) => lockStack.Remove(id);
    public static bool IsLocked(ControlTypes t) => lockStack.Values.Any(l => (l & t) != 0);
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER }

public static class ScreenMessages
{
    /// <summary>Where messages go; the example prints them.</summary>
    public static Action<string> Sink = s => Console.WriteLine("[screen] " + s);
    /// <summary>
    /// This stub only passes the message to Sink and ignores duration and style, which the game
    /// uses to time and place it on screen. It also returns the text itself rather than a message
    /// object.
    /// </summary>
    public static object PostScreenMessage(string message, float duration, ScreenMessageStyle style) { Sink(message); return message; }
    public static object PostScreenMessage(string message) => PostScreenMessage(message, 3f, ScreenMessageStyle.UPPER_CENTER);
}

public class DialogGUIBase
{
    public string OptionText = "";
}

public class DialogGUIButton : DialogGUIBase
{
    public Callback onOptionSelected;
    public bool dismissOnSelect;
    public DialogGUIButton(string text, Callback onSelected, bool dismissOnSelect)
    {
        OptionText = text;
        onOptionSelected = onSelected;
        this.dismissOnSelect = dismissOnSelect;
    }
    public DialogGUIButton(string text, Callback onSelected) : this(text, onSelected, true) { }
}

public class MultiOptionDialog
{
    public string name, message, title;
    public GUISkin skin;
    public DialogGUIBase[] Options;
    public MultiOptionDialog(string name, string message, string title, GUISkin skin, params DialogGUIBase[] options)
    {
        this.name = name; this.message = message; this.title = title; this.skin = skin; Options = options;
    }
}

/// <summary>A popup shown on the screen as a window with its message and buttons; a click runs the button's callback.</summary>
public class PopupDialog : MonoBehaviour
{
    public MultiOptionDialog dialog;
    static int nextId = 7100;
    int id;

    /// <summary>
    /// In this stub the anchors, skin, modality and title extras are ignored, and OnGUI always
    /// draws a fixed 440 by 240 window in the middle of the screen. The game places the dialog by
    /// its anchors.
    /// </summary>
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog, bool persistAcrossScenes, GUISkin skin, bool isModal, string titleExtras)
    {
        var go = new GameObject("PopupDialog " + dialog.name);
        var p = go.AddComponent<PopupDialog>();
        p.dialog = dialog;
        p.id = nextId++;
        if (persistAcrossScenes) DontDestroyOnLoad(go);
        return p;
    }
    public static PopupDialog SpawnPopupDialog(MultiOptionDialog dialog, bool persistAcrossScenes, GUISkin skin) =>
        SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), dialog, persistAcrossScenes, skin, true, "");

    public void Dismiss() => Destroy(gameObject);

    void OnGUI()
    {
        var r = new Rect(Screen.width / 2 - 220, Screen.height / 2 - 120, 440, 240);
        GUI.depth = -100;
        GUILayout.Window(id, r, Draw, dialog.title ?? "");
    }

    void Draw(int wid)
    {
        GUILayout.Label(dialog.message ?? "");
        foreach (var o in dialog.Options.OfType<DialogGUIButton>())
            if (GUILayout.Button(o.OptionText))
            {
                o.onOptionSelected?.Invoke();
                if (o.dismissOnSelect) Dismiss();
            }
    }
}

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; private set; }
        public bool uiShown = true;
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
        public void HideUI() { if (!uiShown) return; uiShown = false; GameEvents.onHideUI.Fire(); }
        public void ShowUI() { if (uiShown) return; uiShown = true; GameEvents.onShowUI.Fire(); }
    }
}

namespace KSP.UI.Screens
{
    public class CraftBrowserDialog : MonoBehaviour
    {
        public enum LoadType { Normal = 0, Merge = 1 }
    }

    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable;
        internal ApplicationLauncher.AppScenes scenes;
        public Texture texture;
        public bool IsOn { get; private set; }
        /// <summary>Pressing the button toggles it and calls its on or off callback; an exception from the callback
        /// is logged, as the game's UI events do.</summary>
        public void Press() { if (IsOn) SetFalse(true); else SetTrue(true); }
        public void SetTrue(bool makeCall) { IsOn = true; if (makeCall) Call(onTrue); }
        public void SetFalse(bool makeCall) { IsOn = false; if (makeCall) Call(onFalse); }
        static void Call(Callback c)
        {
            try { c?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready => Instance != null;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Here the button is only stored in Buttons, and its hover, hover-out, enable and disable
        /// callbacks are never called. The game's launcher shows the button in the toolbar and runs
        /// the hover callbacks as the pointer moves over it.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, onHover = onHover, onHoverOut = onHoverOut, onEnable = onEnable, onDisable = onDisable, scenes = visibleInScenes, texture = texture };
            Buttons.Add(b);
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton b) => Buttons.Remove(b);
    }
}
