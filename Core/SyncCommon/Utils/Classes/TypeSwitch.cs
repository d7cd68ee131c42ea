/*
 * Dispatches on an object's runtime type. Switch walks the cases in the order given and runs the
 * first one that is a default or whose target is exactly the source's type, then stops. Default
 * cases ignore the source.
 */
using System;

namespace SyncCommon.Utils.Classes
{
    public static class TypeSwitch
    {
        public static void Switch(object source, params CaseInfo[] cases)
        {
            // A null source throws NullReferenceException here.
            var type = source.GetType();

            foreach (var entry in cases)
            {
                // Matching uses exact type equality, so a case for a base class or an interface
                // never fires. A Default listed before a matching case wins.
                if (entry.IsDefault || type == entry.Target)
                {
                    entry.Action(source);
                    break;
                }
            }
        }

        public static CaseInfo Case<T>(Action action)
        {
            return new CaseInfo()
            {
                Action = x =>
                {
                    action();
                },
                Target = typeof(T)
            };
        }

        public static CaseInfo Case<T>(Action<T> action)
        {
            return new CaseInfo()
            {
                Action = x =>
                {
                    // This action runs only when the source's type is exactly T, so the cast
                    // succeeds.
                    action((T)x);
                },
                Target = typeof(T)
            };
        }

        public static CaseInfo Default(Action action)
        {
            return new CaseInfo()
            {
                Action = x =>
                {
                    action();
                },
                IsDefault = true
            };
        }

        public class CaseInfo
        {
            public bool IsDefault { get; set; }
            public Type Target { get; set; }
            public Action<object> Action { get; set; }
        }
    }
}
