/*
 * Stand-ins of three other add-ons (outside code that can't be had here): only the AI-reply
 * method of each that the recorders patch by name. Each returns the text it received, so a caller
 * sees what reached it after the patches; none may be inlined, or the patches would be bypassed.
 */
using System.Runtime.CompilerServices;

namespace RimTalk.Util
{
    public static class JsonUtil
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string TryDeserializeFromJson(string json) => json;
    }
}

namespace RimMind.Core.Internal
{
    public static class JsonTagExtractor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string BuildRequestJson(string json) => json;
    }
}

namespace RimChat.AI
{
    public static class AIJsonContentExtractor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ExtractJSON(string json) => json;
    }
}
