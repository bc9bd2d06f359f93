using System.Collections.Generic;

namespace CalvoMex.GlobalClass
{
    /// <summary>
    /// Texts of the user interface in the language of the user settings (embedded guistrings.json: language → key → text).
    /// </summary>
    public static class GUIStrings
    {
        static Dictionary<string, Dictionary<string, string>> Texts;

        public static string GetGUIString(string key)
        {
            if (Texts == null)
                new Tools.JSonTools().LoadFromResource("guistrings.json", out Texts);
            string language = MyGlobals.MyUserSettings?.Language ?? "en-GB";
            if ((Texts.TryGetValue(language, out var texts) && texts.TryGetValue(key, out string text))
                || (Texts.TryGetValue("en-GB", out texts) && texts.TryGetValue(key, out text)))
            {
                return text;
            }
            return key;
        }
    }
}
