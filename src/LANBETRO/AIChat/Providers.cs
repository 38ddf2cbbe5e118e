/*
 * Holds a fixed list of chat presets and index helpers for choosing among them. Each preset pairs
 * a display name with an endpoint, a model name, and flags for needing a key and accepting images.
 * Callers keep a plain integer index. Get and Clamp guard it against out-of-range values, Next
 * cycles through the list, and IsCustom marks the last entry, whose endpoint and model are empty.
 */
namespace LANBETRO.AIChat
{
    public class ProviderPreset
    {
        public string Name;
        public string Endpoint;
        public string Model;
        public bool NeedsKey;
        public bool Vision;

        public ProviderPreset(string name, string endpoint, string model, bool needsKey, bool vision)
        {
            Name = name;
            Endpoint = endpoint;
            Model = model;
            NeedsKey = needsKey;
            Vision = vision;
        }
    }

    public static class Providers
    {
        /// <summary>
        /// The four fixed presets share one endpoint and differ only in model name. All five
        /// entries are flagged keyless and image-capable.
        /// </summary>
        public static readonly ProviderPreset[] All = new ProviderPreset[]
        {
            new ProviderPreset("本地 qwen2.5vl 7b 推荐", "http://127.0.0.1:11434/v1/chat/completions", "qwen2.5vl:7b", false, true),
            new ProviderPreset("本地 qwen2.5vl 3b 轻量", "http://127.0.0.1:11434/v1/chat/completions", "qwen2.5vl:3b", false, true),
            new ProviderPreset("本地 llava 7b", "http://127.0.0.1:11434/v1/chat/completions", "llava:7b", false, true),
            new ProviderPreset("本地 gemma3 4b", "http://127.0.0.1:11434/v1/chat/completions", "gemma3:4b", false, true),
            new ProviderPreset("自定义 用配置文件", "", "", false, true)
        };

        /// <summary>
        /// Must equal the custom entry's position in All. It does, as the fifth item, and
        /// reordering the array would break IsCustom.
        /// </summary>
        public const int CustomIndex = 4;
        public static int Count { get { return All.Length; } }

        public static ProviderPreset Get(int index)
        {
            if (index < 0 || index >= All.Length)
            {
                // Get falls back to the first preset instead of clamping. Get(9) returns All[0],
                // while Clamp(9) returns 4.
                return All[0];
            }
            return All[index];
        }

        public static int Clamp(int index)
        {
            if (index < 0)
            {
                return 0;
            }
            if (index >= All.Length)
            {
                return All.Length - 1;
            }
            return index;
        }

        public static bool IsCustom(int index)
        {
            return index == CustomIndex;
        }

        public static int Next(int index)
        {
            int n = index + 1;
            if (n >= All.Length)
            {
                // Wraps around, so Next(4) returns 0.
                n = 0;
            }
            return n;
        }
    }
}
