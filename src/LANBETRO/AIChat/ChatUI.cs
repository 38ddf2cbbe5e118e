/*
 * Draws the chat window with Unity IMGUI and turns player input into send requests. OnGUI, called
 * every frame by the plugin, lays out a top bar of toggles, a clickable model line, a scrolling
 * transcript read from ChatService.History and an input row. Actions the window cannot perform
 * itself go through delegates set by the plugin. Sending clears the field and passes the text and
 * screenshot flag to OnSend, either from the button or from Enter in the focused field.
 */
using System;
using UnityEngine;

namespace LANBETRO.AIChat
{
    public class ChatUI
    {
        public bool Visible;
        public ChatService Service;
        public Action<string, bool> OnSend;   // text, withScreen
        public Func<string> PresetLabel;      // current model name shown on the model line
        public Action CyclePreset;            // click on the model line
        public Action ReloadConfig;
        public Action DownloadOllama;         // opens the Ollama windows page

        // Screenshot analysis is on by default so the window itself is the simple
        // one-click feature: open it, type, Enter. Toggle with the button to turn off.
        public bool WithScreen = true;
        /// <summary>
        /// Only a label; the plugin decides which key it listens for and copies the name in.
        /// </summary>
        public string HotkeyName = "F11";

        /// <summary>
        /// Starting position and size. GUI.Window returns the dragged rect, which is stored back
        /// each frame.
        /// </summary>
        private Rect rect = new Rect(60, 60, 600, 460);
        private Vector2 scroll;
        private string input = "";

        private GUIStyle wrapStyle;
        private GUIStyle userStyle;
        private GUIStyle aiStyle;
        private GUIStyle hintStyle;

        /// <summary>
        /// A fixed id, so IMGUI can match this window's focus and drag state across frames.
        /// </summary>
        private const int WindowId = 20180101;

        public void Toggle()
        {
            Visible = !Visible;
        }

        public void OnGUI()
        {
            if (!Visible || Service == null) return;

            EnsureStyles();
            rect = GUI.Window(WindowId, rect, DrawWindow, Lang.T("title"));
        }

        /// <summary>
        /// Styles are built lazily inside OnGUI because GUI.skin is available only during a GUI
        /// call; the wrapStyle check makes this run once.
        /// </summary>
        private void EnsureStyles()
        {
            if (wrapStyle != null) return;

            wrapStyle = new GUIStyle(GUI.skin.label);
            wrapStyle.wordWrap = true;
            wrapStyle.fontSize = 13;
            // Rich text is off, so markup in replies shows as typed.
            wrapStyle.richText = false;

            userStyle = new GUIStyle(wrapStyle);
            userStyle.normal.textColor = new Color(0.62f, 0.84f, 1f);

            aiStyle = new GUIStyle(wrapStyle);
            aiStyle.normal.textColor = new Color(0.78f, 1f, 0.78f);

            hintStyle = new GUIStyle(GUI.skin.label);
            hintStyle.fontSize = 12;
            hintStyle.normal.textColor = new Color(0.6f, 0.6f, 0.6f);
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();

            // ---- top bar ----
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Lang.T("lang") + ": " + Lang.DisplayName(), GUILayout.Width(88)))
            {
                Lang.Toggle();
            }
            if (GUILayout.Button(Lang.T("screen") + ": " + (WithScreen ? Lang.T("on") : Lang.T("off")), GUILayout.Width(112)))
            {
                WithScreen = !WithScreen;
            }
            if (GUILayout.Button(Lang.T("clear"), GUILayout.Width(74)))
            {
                Service.Clear();
            }
            if (GUILayout.Button(Lang.T("reload"), GUILayout.Width(78)) && ReloadConfig != null)
            {
                ReloadConfig();
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(HotkeyName + " " + Lang.T("hotkey_hint"));
            GUILayout.EndHorizontal();

            // ---- model line, click to switch ----
            GUILayout.BeginHorizontal();
            string label = PresetLabel != null ? PresetLabel() : "";
            if (GUILayout.Button(Lang.T("model") + ":  " + label + "   >", GUILayout.ExpandWidth(true)))
            {
                if (CyclePreset != null) CyclePreset();
            }
            if (GUILayout.Button(Lang.T("download_ollama"), GUILayout.Width(104)) && DownloadOllama != null)
            {
                DownloadOllama();
            }
            GUILayout.EndHorizontal();

            // ---- chat history ----
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
            for (int i = 0; i < Service.History.Count; i++)
            {
                DrawEntry(Service.History[i]);
            }
            GUILayout.EndScrollView();

            // When the entry count changes, the offset is set far past the end, and IMGUI clamps
            // it to the bottom, so new messages come into view. Clear also triggers this because
            // the count changes.
            if (historyLastCount != Service.History.Count)
            {
                historyLastCount = Service.History.Count;
                scroll.y = 999999f;
            }

            // ---- input row with a real placeholder ----
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("ai_chat_field");
            // The field accepts at most 800 characters.
            input = GUILayout.TextField(input, 800, GUILayout.ExpandWidth(true), GUILayout.Height(22));
            Rect fieldRect = GUILayoutUtility.GetLastRect();
            // The placeholder is drawn over the empty field, inset from the rect the field just
            // occupied.
            if (input.Length == 0)
            {
                GUI.Label(new Rect(fieldRect.x + 4, fieldRect.y + 3, fieldRect.width - 8, fieldRect.height),
                    Lang.T("placeholder"), hintStyle);
            }

            // Mirrors the Busy and blank-text checks in ChatService.Send, so the button is
            // disabled for sends that Send would ignore. GUI.enabled is restored so later controls
            // stay active.
            bool canSend = !Service.Busy && input.Trim().Length > 0;
            bool prevEnabled = GUI.enabled;
            GUI.enabled = canSend;
            if (GUILayout.Button(Lang.T("send"), GUILayout.Width(78), GUILayout.Height(22)))
            {
                DoSend();
            }
            GUI.enabled = prevEnabled;
            GUILayout.EndHorizontal();

            if (!string.IsNullOrEmpty(Service.Status))
            {
                GUILayout.Label(Service.Status);
            }

            GUILayout.EndVertical();

            Event ev = Event.current;
            // Enter is handled only when the input field has focus. The event is consumed even
            // when nothing is sent, so the key does not reach other controls.
            if (ev.type == EventType.KeyDown)
            {
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    if (GUI.GetNameOfFocusedControl() == "ai_chat_field")
                    {
                        if (!Service.Busy && input.Trim().Length > 0)
                        {
                            DoSend();
                        }
                        ev.Use();
                    }
                }
            }

            // Only the top 22 pixels start a drag, so clicks on the controls below are not taken
            // as drags.
            GUI.DragWindow(new Rect(0, 0, rect.width, 22f));
        }

        /// <summary>
        /// Any role other than user or assistant is shown with the system label and the plain
        /// style.
        /// </summary>
        private void DrawEntry(ChatEntry e)
        {
            string label;
            GUIStyle style;
            if (e.role == "user")
            {
                label = Lang.T("you") + ": ";
                style = userStyle;
            }
            else if (e.role == "assistant")
            {
                label = Lang.T("ai") + ": ";
                style = aiStyle;
            }
            else
            {
                label = Lang.T("sys") + ": ";
                style = wrapStyle;
            }
            GUILayout.Label(label + e.text, style);
            GUILayout.Space(4);
        }

        /// <summary>
        /// The input is cleared before OnSend runs, so the text is gone even if the plugin then
        /// refuses it, for example for a missing key.
        /// </summary>
        private void DoSend()
        {
            if (OnSend == null) return;
            string text = input;
            input = "";
            OnSend(text, WithScreen);
        }

        /// <summary>
        /// Starts at -1 so the first drawn frame always scrolls to the bottom.
        /// </summary>
        private int historyLastCount = -1;
    }
}
