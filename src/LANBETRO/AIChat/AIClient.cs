/*
 * Sends one JSON POST with UnityWebRequest as a coroutine and reports the result through
 * callbacks. Setup errors, transport errors and status codes outside 2xx all go to onErr as short
 * text; otherwise onOk gets the raw response body, which ChatService parses. The request is
 * disposed on every path once it has been created.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace LANBETRO.AIChat
{
    public static class AIClient
    {
        /// <summary>
        /// POST a JSON body to an OpenAI-compatible endpoint.
        /// Calls exactly one of onOk / onErr.
        /// </summary>
        public static IEnumerator Post(string url, string apiKey, string body, int timeoutSec,
                                       Action<string> onOk, Action<string> onErr)
        {
            // An empty URL is reported before any request object exists.
            if (string.IsNullOrEmpty(url))
            {
                if (onErr != null) onErr("endpoint is empty");
                yield break;
            }

            UnityWebRequest req = null;
            try
            {
                req = new UnityWebRequest(url, "POST");
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                req.uploadHandler = new UploadHandlerRaw(bodyBytes);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrEmpty(apiKey))
                {
                    // The Authorization header is added only for a non-empty key, so a blank key
                    // sends no header.
                    req.SetRequestHeader("Authorization", "Bearer " + apiKey);
                }
                // A timeout of zero or less leaves UnityWebRequest's own default in place.
                if (timeoutSec > 0)
                {
                    req.timeout = timeoutSec;
                }
            }
            catch (Exception ex)
            {
                if (req != null) req.Dispose();
                if (onErr != null) onErr(ex.Message);
                yield break;
            }

            yield return req.SendWebRequest();

            string responseText = null;
            string errorText = null;
            try
            {
                // The body is read before the status check so that error replies can quote it; a
                // failed read leaves it null.
                if (req.downloadHandler != null) responseText = req.downloadHandler.text;
            }
            catch
            {
                // ignore
            }

            // isNetworkError covers failures with no HTTP response. Any other code outside
            // 200..299 becomes, for example, "HTTP 401 | " plus the body cut to 400 characters and
            // "...".
            if (req.isNetworkError)
            {
                errorText = string.IsNullOrEmpty(req.error) ? "network error" : req.error;
            }
            else if (req.responseCode < 200 || req.responseCode >= 300)
            {
                errorText = "HTTP " + req.responseCode;
                if (!string.IsNullOrEmpty(responseText))
                {
                    errorText += " | " + Trim(responseText, 400);
                }
            }

            // The request is disposed before the callbacks run, so they receive only the strings
            // read from it.
            try { req.Dispose(); } catch { }

            if (errorText != null)
            {
                if (onErr != null) onErr(errorText);
                yield break;
            }

            if (onOk != null) onOk(responseText);
        }

        private static string Trim(string s, int max)
        {
            if (s == null) return "";
            if (s.Length <= max) return s;
            return s.Substring(0, max) + "...";
        }
    }
}
