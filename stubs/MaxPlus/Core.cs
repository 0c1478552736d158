// Stand-in for 3ds Max (host program): the listener output and the one open scene, held in memory.
using System;
using System.IO;

namespace Autodesk.Max.MaxPlus
{
    public static class Core
    {
        private static readonly TextWriter Listener = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };

        /// <summary>
        /// The scene's root; every node without a parent hangs below it.
        /// </summary>
        public static INode RootNode { get; private set; } = new INode("Scene Root", null, false);

        /// <summary>
        /// The length of one system unit in meters; a new scene counts in inches.
        /// </summary>
        public static double SystemUnitMeters { get; } = 0.0254;

        /// <summary>
        /// The host's main window, owner of plug-in dialogs; this stand-in has none.
        /// </summary>
        public static IntPtr GetMainWindowHandle() => IntPtr.Zero;

        /// <summary>
        /// Writes to the process's standard output, not to Console.Out, which may be redirected here.
        /// </summary>
        public static void Write(string s)
        {
            lock (Listener)
                Listener.Write(s);
        }

        public static void WriteLine(string s) => Write(s + Environment.NewLine);

        /// <summary>
        /// Empties the scene, as a new file in the host does.
        /// </summary>
        public static void ResetScene() => RootNode = new INode("Scene Root", null, false);

        /// <summary>
        /// Creates a node showing the given object (null makes a helper node), under the root.
        /// </summary>
        public static INode CreateNode(TriObject obj, string name)
        {
            var node = new INode(name, obj, obj == null);
            node.Parent = RootNode;
            return node;
        }
    }
}
