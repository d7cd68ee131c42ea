using System;

namespace JalvaRa.Utils
{
    public static class CommonUtils
    {
        private static readonly Lazy<bool> _isMono = new Lazy<bool>(() => Type.GetType("Mono.Runtime") != null);

        /// <summary>
        /// True when running under Mono (the macOS client); the code then takes its Mono branches.
        /// </summary>
        public static bool IsMono => _isMono.Value;
    }
}
