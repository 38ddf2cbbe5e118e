/*
 * Holds the chat transcript and runs one question at a time against a chat-completions service.
 * Send is a coroutine driven by a host MonoBehaviour. It checks the input, appends the user turn,
 * gathers a battle summary from BattleProbe, optionally waits on ScreenGrab for a base64 JPEG,
 * builds the JSON body with BuildBody, posts it through AIClient and turns the outcome into a new
 * history entry. History, Busy and Status are shared with the UI, which reads them every frame,
 * and each change ends with Notify so an OnChanged listener can react. JSON is written by hand
 * with Esc and read back with JsonUtility into the small Api classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LANBETRO.AIChat
{
    /// <summary>
    /// One transcript line. sendToApi separates turns replayed to the service as context from local
    /// notices such as errors, which are only displayed.
    /// </summary>
    [Serializable]
    public class ChatEntry
    {
        public string role;      // "user" | "assistant" | "system"
        public string text;
        public bool sendToApi;

        public ChatEntry(string role, string text, bool sendToApi)
        {
            this.role = role;
            this.text = text;
            this.sendToApi = sendToApi;
        }
    }

    /// <summary>
    /// The shape JsonUtility fills from a reply; ExtractContent reads only the first choice's
    /// message content and the error message.
    /// </summary>
    [Serializable]
    public class ApiResp
    {
        public ApiChoice[] choices;
        public ApiErr error;
    }

    [Serializable]
    public class ApiChoice
    {
        public ApiMsg message;
    }

    [Serializable]
    public class ApiMsg
    {
        public string content;
    }

    [Serializable]
    public class ApiErr
    {
        public string message;
    }

    public class ChatService
    {
        /// <summary>
        /// These defaults are overwritten by the plugin's ApplyPreset at startup, before any send
        /// can happen.
        /// </summary>
        public string Endpoint = "http://127.0.0.1:11434/v1/chat/completions";
        public string ApiKey = "";
        public string Model = "qwen2.5vl:7b";
        /// <summary>
        /// Counts user/assistant pairs: BuildBody looks back HistoryTurns*2 entries from the end of
        /// History.
        /// </summary>
        public int HistoryTurns = 8;
        /// <summary>
        /// Passed straight to ScreenGrab.Capture; the plugin clamps it to 1..100.
        /// </summary>
        public int JpegQuality = 55;
        /// <summary>
        /// Handed to AIClient.Post, which applies it only when positive; the plugin enforces at
        /// least 5.
        /// </summary>
        public int TimeoutSec = 60;

        /// <summary>
        /// Read by ChatUI every frame and by BuildBody. Entries are only appended or cleared as a
        /// whole.
        /// </summary>
        public readonly List<ChatEntry> History = new List<ChatEntry>();
        /// <summary>
        /// True for the whole Send coroutine, including the screenshot and network waits. A second
        /// Send while it is true returns at once, and ChatUI disables the send button on it.
        /// </summary>
        public bool Busy;
        public string Status = "";
        public Action OnChanged;

        /// <summary>
        /// System notices are stored with sendToApi false, so refusals and errors never enter the
        /// context sent to the service.
        /// </summary>
        public void AddSystem(string text)
        {
            History.Add(new ChatEntry("system", text, false));
            Notify();
        }

        public void Clear()
        {
            History.Clear();
            Status = "";
            Notify();
        }

        public void Notify()
        {
            if (OnChanged != null) OnChanged();
        }

        /// <summary>
        /// Send one user turn. Empty text or a blank key is refused up front,
        /// so we never go through the busy state for a request we refuse.
        /// </summary>
        public IEnumerator Send(MonoBehaviour host, string userText, bool withScreen)
        {
            // An overlapping call is dropped without any history entry or status change.
            if (Busy) yield break;

            if (string.IsNullOrEmpty(userText) || userText.Trim().Length == 0)
            {
                AddSystem(Lang.T("need_text"));
                yield break;
            }
            // Keyless presets are given a non-empty key by the plugin, so this check only stops
            // configurations whose key is still blank.
            if (string.IsNullOrEmpty(ApiKey) || ApiKey.Trim().Length == 0)
            {
                AddSystem(Lang.T("no_key"));
                yield break;
            }

            Busy = true;
            Status = Lang.T("sending");
            // The user turn is appended before BuildBody runs, because BuildBody treats the last
            // entry as the current question and leaves it out of the replayed history.
            History.Add(new ChatEntry("user", userText, true));
            Notify();

            string battle = "";
            // If the battlefield cannot be read, only the context block is dropped; the question
            // is still sent.
            try { battle = BattleProbe.Collect(); }
            catch { battle = ""; }

            string imageBase64 = null;
            if (withScreen)
            {
                Status = Lang.T("capture");
                Notify();
                // Waits for the capture coroutine to finish. The callback writes into imageBase64,
                // and a null or empty result means the request goes out without an image.
                yield return host.StartCoroutine(ScreenGrab.Capture(JpegQuality, delegate(string b64) { imageBase64 = b64; }));
                Status = string.IsNullOrEmpty(imageBase64) ? Lang.T("capture_fail") : Lang.T("captured");
                Notify();
            }

            string body = BuildBody(userText, battle, imageBase64);

            string reply = null;
            string error = null;
            // AIClient fires exactly one callback. A successful HTTP body can still set error
            // here, because ExtractContent reports unparseable bodies and error objects through
            // its out parameter.
            yield return host.StartCoroutine(AIClient.Post(Endpoint, ApiKey, body, TimeoutSec,
                delegate(string ok) { reply = ExtractContent(ok, out error); },
                delegate(string err) { error = err; }));

            // An error takes precedence over an empty reply. Both are stored as system entries, so
            // they are shown but never replayed on the next request.
            if (!string.IsNullOrEmpty(error))
            {
                History.Add(new ChatEntry("system", Lang.T("err") + ": " + HumanizeError(error), false));
            }
            else if (string.IsNullOrEmpty(reply))
            {
                History.Add(new ChatEntry("system", Lang.T("err") + ": empty response", false));
            }
            else
            {
                History.Add(new ChatEntry("assistant", reply, true));
            }

            // Busy is cleared on every path that got past the checks; the early returns above
            // never set it.
            Busy = false;
            Status = Lang.T("ready");
            Notify();
        }

        /// <summary>
        /// Turn a raw transport error into something a normal player can act on.
        /// The raw text is kept in the history caption only when no match is found.
        /// </summary>
        public string HumanizeError(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string lower = raw.ToLowerInvariant();
            bool local = false;
            // Local means the endpoint text contains the loopback address or host name. It selects
            // the message that points at a local server rather than at the network.
            try { local = Endpoint != null && (Endpoint.IndexOf("127.0.0.1") >= 0 || Endpoint.IndexOf("localhost") >= 0); }
            catch { local = false; }

            // The checks run in order. A connection-like word outranks a status code: "HTTP 401 |
            // connection refused" gives the local or network message, while "HTTP 401 | bad key"
            // reaches err_401.
            if (lower.IndexOf("ssl") >= 0 || lower.IndexOf("certificate") >= 0)
                return Lang.T("err_ssl");
            if (lower.IndexOf("cannot connect") >= 0 || lower.IndexOf("couldn't connect") >= 0
                || lower.IndexOf("could not connect") >= 0 || lower.IndexOf("resolve") >= 0
                || lower.IndexOf("connection") >= 0 || lower.IndexOf("network") >= 0
                || lower.IndexOf("timeout") >= 0 || lower.IndexOf("host") >= 0)
            {
                return local ? Lang.T("err_local") : Lang.T("err_net");
            }
            // Status codes are matched anywhere in the raw text; AIClient prefixes HTTP failures
            // with "HTTP <code>".
            if (raw.IndexOf("401") >= 0) return Lang.T("err_401");
            if (raw.IndexOf("429") >= 0) return Lang.T("err_429");
            return raw;
        }

        /// <summary>
        /// Rebuilt for every request, so the language directive from Lang follows the current
        /// language setting; BuildBody sends it as the first message.
        /// </summary>
        public string SystemPrompt()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("You are an in-game assistant embedded in the video game ");
            sb.Append("Totally Accurate Battle Simulator (TABS).\n");
            sb.Append("STRICT RULES:\n");
            sb.Append("1. You ONLY discuss TABS: its units, factions, formations, placement, ");
            sb.Append("battle tactics, economy/cost, physics quirks and mods for TABS.\n");
            sb.Append("2. If the user asks about anything unrelated to TABS, refuse in ONE short ");
            sb.Append("sentence and steer the conversation back to TABS.\n");
            sb.Append("3. When a battle context or screenshot is provided, give concrete placement ");
            sb.Append("advice: which unit types, how many, and WHERE (left / center / right, ");
            sb.Append("front / back / flank). Mention cost efficiency when relevant.\n");
            sb.Append("4. Be concise and practical. Prefer short bullet points over long essays.\n");
            sb.Append("5. Never invent TABS units that do not exist.\n");
            sb.Append("6. ");
            sb.Append(Lang.AiLanguageDirective());
            return sb.ToString();
        }

        /// <summary>
        /// Build the OpenAI-compatible chat/completions JSON body.
        /// user content is an array [{text},{image_url}] when a screenshot is attached,
        /// otherwise a plain string — both shapes are accepted by vision-capable servers.
        /// </summary>
        public string BuildBody(string userText, string battle, string imageBase64)
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.Append("{");
            // Model comes from the active preset; temperature is fixed.
            sb.Append("\"model\":\"").Append(Esc(Model)).Append("\","); 
            sb.Append("\"temperature\":0.7,");
            sb.Append("\"messages\":[");

            // system
            sb.Append("{\"role\":\"system\",\"content\":\"").Append(Esc(SystemPrompt())).Append("\"}");

            // history (exclude the just-added current user message, it is sent explicitly below)
            int first = History.Count - 1 - HistoryTurns * 2;
            // With 10 entries and HistoryTurns 8, first = 10-1-16 = -7, which is clamped to 0, so
            // entries 0..8 are considered. With 30 entries, first = 13 and entries 13..28 are
            // considered. System entries count toward the window but are skipped, so fewer pairs
            // may actually be sent.
            if (first < 0) first = 0;
            for (int i = first; i < History.Count - 1; i++)
            {
                ChatEntry e = History[i];
                if (!e.sendToApi) continue;
                if (string.IsNullOrEmpty(e.text)) continue;
                // Only assistant entries keep their role; every other replayed entry is sent as
                // user.
                sb.Append(",{\"role\":\"").Append(e.role == "assistant" ? "assistant" : "user")
                  .Append("\",\"content\":\"").Append(Esc(e.text)).Append("\"}");
            }

            string fullText = userText;
            if (!string.IsNullOrEmpty(battle))
            {
                // The battle summary is attached only to the current question; earlier turns are
                // replayed as plain text.
                fullText = userText + "\n\n" + battle;
            }

            if (!string.IsNullOrEmpty(imageBase64))
            {
                sb.Append(",{\"role\":\"user\",\"content\":[");
                sb.Append("{\"type\":\"text\",\"text\":\"").Append(Esc(fullText)).Append("\"},");
                sb.Append("{\"type\":\"image_url\",\"image_url\":{\"url\":\"data:image/jpeg;base64,");
                // The screenshot travels as a JPEG data URL inside an image_url part, next to the
                // text part.
                sb.Append(imageBase64).Append("\"}}]}");
            }
            else
            {
                sb.Append(",{\"role\":\"user\",\"content\":\"").Append(Esc(fullText)).Append("\"}");
            }

            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first choice's content or null. Error is set for each way the body can fail:
        /// empty text, a null parse, an error object (its message, or "api error" when blank and
        /// there are no choices, since JsonUtility fills an absent error object with a blank one),
        /// no choices, a choice without a message, or an exception from JsonUtility. Null content
        /// with no error is reported by Send as an empty response.
        /// </summary>
        public static string ExtractContent(string json, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(json)) { error = "empty body"; return null; }
            try
            {
                ApiResp r = JsonUtility.FromJson<ApiResp>(json);
                if (r == null) { error = "parse failed"; return null; }
                if (r.error != null && (!string.IsNullOrEmpty(r.error.message) || r.choices == null || r.choices.Length == 0))
                {
                    error = string.IsNullOrEmpty(r.error.message) ? "api error" : r.error.message;
                    return null;
                }
                if (r.choices == null || r.choices.Length == 0) { error = "no choices"; return null; }
                if (r.choices[0].message == null) { error = "no message"; return null; }
                return r.choices[0].message.content;
            }
            catch (Exception ex)
            {
                error = "parse exception: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Escapes text for a JSON string literal. Quotes and backslashes get backslash escapes,
        /// newline, carriage return and tab become \n, \r and \t, other control characters below 32
        /// become a space, and all other characters, including non-ASCII, are copied unchanged.
        /// Null becomes an empty string.
        /// </summary>
        public static string Esc(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length + 16);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 32) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
