/*
 * Serves interface text by key from one of two fixed string tables, Chinese or English, which the
 * static constructor fills once. The shared Current setting picks the table. Toggle flips Current,
 * and every later T call, the reply directive and the short language label follow that choice at
 * once. Current starts as Chinese and is a public mutable field, so any code that assigns it
 * steers all lookups. A key missing from the chosen table comes back unchanged, so untranslated
 * text shows its raw key instead of throwing.
 */
using System.Collections.Generic;

namespace LANBETRO.AIChat
{
    public static class Lang
    {
        public const string ZH = "zh";
        public const string EN = "en";

        /// <summary>
        /// Read on every lookup. Only an exact match with EN selects English; anything else falls
        /// to the Chinese table in T.
        /// </summary>
        public static string Current = ZH;

        private static readonly Dictionary<string, string> zh = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> en = new Dictionary<string, string>();

        /// <summary>
        /// Both tables need the same keys. T never falls back from one table to the other, so a key
        /// added to only one language shows as its bare key name in the other.
        /// </summary>
        static Lang()
        {
            zh["title"] = "TABS AI 助手";
            zh["send"] = "发送";
            zh["clear"] = "清空";
            zh["close"] = "关闭";
            zh["lang"] = "语言";
            zh["screen"] = "附截图";
            zh["on"] = "开";
            zh["off"] = "关";
            zh["placeholder"] = "输入问题，例如：敌方这套阵容该怎么打？";
            zh["sending"] = "AI 思考中…";
            zh["ready"] = "就绪";
            zh["no_key"] = "未配置 API Key，请先在 BepInEx 配置文件中填写。";
            zh["need_text"] = "请输入内容。";
            zh["you"] = "你";
            zh["ai"] = "AI";
            zh["sys"] = "系统";
            zh["capture"] = "正在截取画面…";
            zh["captured"] = "已附带当前画面";
            zh["capture_fail"] = "截图失败，本次不含画面";
            zh["err"] = "出错";
            zh["hotkey_hint"] = "开关面板";
            zh["lang_switch"] = "已切换语言";
            zh["model"] = "模型";
            zh["switched"] = "已切换模型";
            zh["no_vision"] = "该模型不支持看图，已自动关闭附截图";
            zh["local_hint"] = "本地模型需先装 Ollama 并 pull 对应模型";
            zh["reload"] = "重载配置";
            zh["reloaded"] = "配置已重载";
            zh["download_ollama"] = "下载 Ollama";
            zh["ollama_hint"] = "已打开浏览器下载页。装完后打开命令行执行: ollama pull qwen2.5vl:7b";
            zh["err_ssl"] = "SSL 证书错误：地址被拦或证书不匹配。本地 Ollama 请确认用 127.0.0.1";
            zh["err_net"] = "连不上服务器：地址写错或被拦。本地 Ollama 需先运行 ollama serve";
            zh["err_401"] = "API Key 无效或未填写，请在配置文件里填 ApiKey";
            zh["err_429"] = "请求太频繁或额度用完，等一会儿再试";
            zh["err_local"] = "连不上本地 Ollama：先运行 ollama serve，再 ollama pull 对应模型";

            en["title"] = "TABS AI Assistant";
            en["send"] = "Send";
            en["clear"] = "Clear";
            en["close"] = "X";
            en["lang"] = "Lang";
            en["screen"] = "Screen";
            en["on"] = "On";
            en["off"] = "Off";
            en["placeholder"] = "Ask something, e.g. how to counter this enemy lineup?";
            en["sending"] = "AI is thinking...";
            en["ready"] = "Ready";
            en["no_key"] = "No API key configured. Please fill it in the BepInEx config file.";
            en["need_text"] = "Please type something.";
            en["you"] = "You";
            en["ai"] = "AI";
            en["sys"] = "System";
            en["capture"] = "Capturing screen...";
            en["captured"] = "Current screen attached";
            en["capture_fail"] = "Capture failed, sending without image";
            en["err"] = "Error";
            en["hotkey_hint"] = "toggles panel";
            en["lang_switch"] = "Language switched";
            en["model"] = "Model";
            en["switched"] = "Model switched";
            en["no_vision"] = "This model has no vision, screenshot disabled";
            en["local_hint"] = "Local models need Ollama installed and the model pulled";
            en["reload"] = "Reload";
            en["reloaded"] = "Config reloaded";
            en["download_ollama"] = "Get Ollama";
            en["ollama_hint"] = "Download page opened. After installing, run: ollama pull qwen2.5vl:7b";
            en["err_ssl"] = "SSL certificate error: blocked or bad cert. Use 127.0.0.1 for local Ollama";
            en["err_net"] = "Cannot reach server: wrong URL or blocked. Run ollama serve first";
            en["err_401"] = "Invalid or missing API key. Fill ApiKey in the config file";
            en["err_429"] = "Rate limited or quota exhausted. Try again later";
            en["err_local"] = "Cannot reach local Ollama. Run ollama serve, then ollama pull the model";
        }

        public static string T(string key)
        {
            string v;
            // Any Current other than EN picks the Chinese table, including null or an unknown
            // code. For example, Current set to "fr" still reads zh.
            Dictionary<string, string> dict = Current == EN ? en : zh;
            if (dict.TryGetValue(key, out v))
            {
                return v;
            }
            // Returning the key keeps the panel drawable when a key is absent. For example,
            // T("foo") yields "foo" in either language.
            return key;
        }

        public static void Toggle()
        {
            // A two-state flip. An unrecognised Current is not EN, so it becomes EN on the first
            // toggle.
            Current = Current == EN ? ZH : EN;
        }

        public static bool IsChinese()
        {
            // An exact comparison with ZH, so an unrecognised Current counts as not Chinese here,
            // even though T would still serve Chinese text.
            return Current == ZH;
        }

        public static string AiLanguageDirective()
        {
            if (IsChinese())
            {
                // Both returned sentences are English text that only name the target language.
                return "Reply in Simplified Chinese (简体中文).";
            }
            return "Reply in English.";
        }

        public static string DisplayName()
        {
            if (IsChinese())
            {
                return "中文";
            }
            return "EN";
        }
    }
}
