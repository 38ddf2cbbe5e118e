/*
 * Coroutine that grabs the finished frame into a texture, encodes it as JPEG at the given quality
 * and hands base64 text to the callback. Any exception, null texture or empty encoding yields
 * null, so the callback must handle null.
 */
using System;
using System.Collections;
using UnityEngine;

namespace LANBETRO.AIChat
{
    public static class ScreenGrab
    {
        // Captures the current on-screen frame as a base64 JPEG.
        public static IEnumerator Capture(int jpegQuality, Action<string> onDone)
        {
            // Wait for the current frame to be rendered so the screenshot is current.
            yield return new WaitForEndOfFrame();

            Texture2D tex = null;
            string b64 = null;
            try
            {
                tex = ScreenCapture.CaptureScreenshotAsTexture();
                if (tex != null)
                {
                    byte[] jpg = tex.EncodeToJPG(jpegQuality);
                    if (jpg != null && jpg.Length > 0)
                    {
                        b64 = Convert.ToBase64String(jpg);
                    }
                }
            }
            catch
            {
                b64 = null;
            }
            finally
            {
                if (tex != null)
                {
                    // Runs in finally so the texture is freed even when encoding throws, leaving
                    // no texture behind per capture.
                    UnityEngine.Object.Destroy(tex);
                }
            }

            if (onDone != null)
            {
                onDone(b64);
            }
        }
    }
}
