/*
 * Routes text written to Console into the MAXScript output through Core.Write. Calling
 * CaptureConsole installs an instance as Console.Out, after which character and string writes go
 * to Core.
 */
using Autodesk.Max.MaxPlus;
using System;
using System.IO;
using System.Text;

namespace Oblera.Max.Bridge
{
    public class MAXScriptConsoleWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.Default;

        public override void Write(char value)
        {
            Core.Write(value.ToString());
        }

        public override void Write(string s)
        {
            Core.Write(s);
        }

        public override void WriteLine()
        {
            // Passes an empty string so that Core writes only the line break.
            Core.WriteLine("");
        }

        public override void WriteLine(string s)
        {
            base.WriteLine(s);
        }

        public static void CaptureConsole()
        {
            Console.SetOut(new MAXScriptConsoleWriter());
        }
    }
}
