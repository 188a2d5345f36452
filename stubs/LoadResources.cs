// Stand-in for the maker's "LoadResources" library: product version and plain string formatting.
using System;
using System.Reflection;

namespace LoadResources {
    public static class LoadPack {
        public static Version ProductVersion => (Assembly.GetEntryAssembly() ?? typeof(LoadPack).Assembly).GetName().Version;

        public static string StringFormat(string format, params object[] args) {
            return string.Format(format, args);
        }
    }
}
