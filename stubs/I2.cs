// Stand-in for I2 Localization's LocalizationManager as Il2CppInterop exposes it (Il2CppI2.Loc):
// the game's language, and the callback raised when it changes.
using System;

namespace Il2CppI2.Loc
{
    public static class LocalizationManager
    {
        // An Il2Cpp delegate: made from a managed Action, combined with +.
        public class OnLocalizeCallback
        {
            readonly Action _call;
            OnLocalizeCallback(Action call) => _call = call;
            public static implicit operator OnLocalizeCallback(Action call) => new(call);
            public static OnLocalizeCallback operator +(OnLocalizeCallback a, OnLocalizeCallback b) => new((Action)Delegate.Combine(a?._call, b?._call));
            public void Invoke() => _call?.Invoke();
        }

        public static OnLocalizeCallback OnLocalizeEvent;
        static string _language = "English";

        public static string CurrentLanguage
        {
            get => _language;
            set { _language = value; OnLocalizeEvent?.Invoke(); }
        }
    }
}
