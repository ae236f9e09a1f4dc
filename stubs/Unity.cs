// Stand-in for the parts of Unity and its IL2CPP interop that the plug-in touches: the base
// Object class, SystemLanguage with Application.systemLanguage (read here from the machine's UI
// culture), and Il2CppSystem's List<T> (here a plain .NET list).
using System.Globalization;

namespace UnityEngine
{
    public class Object
    {
    }

    public enum SystemLanguage
    {
        English,
        Russian,
        Unknown
    }

    public static class Application
    {
        public static SystemLanguage systemLanguage
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "en":
                        return SystemLanguage.English;
                    case "ru":
                        return SystemLanguage.Russian;
                    default:
                        return SystemLanguage.Unknown;
                }
            }
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
