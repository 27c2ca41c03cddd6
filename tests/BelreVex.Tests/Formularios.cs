using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace BelreVex.Tests
{
    /// <summary>Drives the forms under test: their private fields and the message loop.</summary>
    internal static class Formularios
    {
        /// <summary>The repository's root folder (stubs/, src/, db/).</summary>
        public static readonly string Root = FindRoot();

        static string FindRoot([CallerFilePath] string self = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self), "..", ".."));
        }

        public static object Get(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(f.IsStatic ? null : o);
            }
            throw new MissingMemberException(name);
        }

        public static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static bool Until(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Application.DoEvents(); Thread.Sleep(20); }
            return cond();
        }
    }
}
