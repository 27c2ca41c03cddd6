/*
 * Helpers for tests that drive WinForms code. They locate the repository root from this source
 * file's compile-time path and pull the respaldo.db CREATE script out of Program.Main.cs with a
 * regex. They also read any field by reflection up the type chain, sample the colours a control
 * renders, and keep the message loop running for a fixed time or until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BelreVex.Tests
{
    /// <summary>Drives the forms under test: their private fields and the message loop.</summary>
    internal static class Formularios
    {
        /// <summary>The repository's root folder (stubs/, src/, db/).</summary>
        public static readonly string Root = FindRoot();

        /// <summary>
        /// CallerFilePath fills self with this source file's path at compile time, and going up two
        /// folders from tests/BelreVex.Tests gives the root, so the result follows where the source
        /// sat when it was built.
        /// </summary>
        static string FindRoot([CallerFilePath] string self = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self), "..", ".."));
        }

        /// <summary>The program's own respaldo.db schema: the CREATE script of Program.Main (Program.Main.cs).</summary>
        public static string EsquemaRespaldo()
        {
            // The pattern captures the verbatim string assigned to queryCreateModo; inside a C#
            // verbatim string a quote is written doubled, so the group accepts any non-quote
            // character or a doubled quote, and the Replace below turns each doubled quote back
            // into one.
            var m = Regex.Match(File.ReadAllText(Path.Combine(Root, "src", "Program.Main.cs")), "string queryCreateModo = @\"(?<sql>(?:[^\"]|\"\")*)\";");
            Assert.True(m.Success, "No se encontró el esquema de respaldo.db en Program.Main.cs");
            return m.Groups["sql"].Value.Replace("\"\"", "\"");
        }

        public static object Get(object o, string name)
        {
            // Walks from the runtime type up through its bases because GetField on a type does not
            // return private fields declared on a base; the first match, nearest the runtime type,
            // wins, and a static field is read with a null target.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(f.IsStatic ? null : o);
            }
            throw new MissingMemberException(name);
        }

        /// <summary>The colours (ARGB) a control draws inside an area of its own, as it draws itself.</summary>
        public static HashSet<int> Colores(Control c, Rectangle area)
        {
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(Point.Empty, c.Size));
                // Every pixel of area is sampled, x across and y down, so area must lie within the
                // control's size or GetPixel throws; repeated colours collapse in the set.
                return new HashSet<int>(Enumerable.Range(area.Left, area.Width).SelectMany(x => Enumerable.Range(area.Top, area.Height).Select(y => bmp.GetPixel(x, y).ToArgb())));
            }
        }

        public static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            // DoEvents processes pending window messages, so timers and posted callbacks of the
            // forms run on this thread while the test waits.
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static bool Until(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            // The condition is checked before each pump so an already-true one returns at once,
            // and once more after the deadline, so a change made during the final sleep still
            // counts.
            while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Application.DoEvents(); Thread.Sleep(20); }
            return cond();
        }
    }
}
