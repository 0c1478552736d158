// Plays 3ds Max's part for the import: loads an .oblera file with the given options into the
// stand-in scene (stubs/MaxPlus), as the plug-in's bridge service does, then prints the scene tree.
using Autodesk.Max.MaxPlus;
using Oblera.Max.Bridge;
using Oblera.Max.BridgeUI;

// Parses the command-line options over their defaults (group by Category, Family and Type; no
// modifiers; weld 0.1; scale 1), loads the file at that scale, and only then builds the Max scene
// from it. The nodes under the root are then printed depth-first. A set shared across the whole
// walk marks repeated objects as instances.
const string Usage = "usage: MaxImport FILE.oblera [--combine none|all|group] [--group BimDocument,Workset,Discipline,Category,Family,Type,Element,Material]\n"
    + "                 [--rooms] [--modifiers VertexWeld,Smooth,EditMesh,EditPoly] [--weld 0.1] [--scale 1]";

// A first argument starting with "-" means no file was given; exit code 2 marks usage errors, as
// for unknown options below.
if (args.Length == 0 || args[0].StartsWith("-"))
{
    Console.Error.WriteLine(Usage);
    return 2;
}

var file = args[0];
var combineMode = CombineMode.CombineByGroup;
GroupingType[] grouping = [GroupingType.Category, GroupingType.Family, GroupingType.Type];
ModifierType[] modifiers = [];
var loadRooms = false;
var weld = 0.1f;
var scale = 1f;
for (var i = 1; i < args.Length; i++)
{
    // Next advances i past the value it returns, so the loop skips it; on the last argument it
    // throws, uncaught.
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
    // Empty entries are dropped, so "Category,,Type" gives two names; an unknown name throws.
    T[] List<T>(string s) where T : struct, Enum => s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<T>).ToArray();
    switch (args[i])
    {
        // Any value other than "none" or "all" quietly falls back to combining by group.
        case "--combine": combineMode = Next() switch { "none" => CombineMode.CombineNone, "all" => CombineMode.CombineAll, _ => CombineMode.CombineByGroup }; break;
        case "--group": grouping = List<GroupingType>(Next()); break;
        // Sorting by enum value makes the order typed on the command line irrelevant.
        case "--modifiers": modifiers = List<ModifierType>(Next()).OrderBy(m => m).ToArray(); break;
        case "--rooms": loadRooms = true; break;
        // Invariant culture makes "0.1" parse the same in every locale.
        case "--weld": weld = float.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture); break;
        case "--scale": scale = float.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture); break;
        default: Console.Error.WriteLine(Usage); return 2;
    }
}

var progress = new Progress<(string, double)>();
var scene = MaxObleraLoader.LoadScaledObleraScene(file, scale, null, progress);
scene.CreateMaxScene(loadRooms, combineMode, grouping, modifiers, weld, progress);

// The first node showing an object counts as its original; each later node showing it is marked as
// an instance.
var seenObjects = new HashSet<TriObject>();
void Print(INode node, int depth)
{
    var text = node.IsHelper ? "helper" : $"faces {node.Object.GetMesh().GetNumFaces()}";
    if (node.Object != null && !seenObjects.Add(node.Object))
        text += ", instance";
    var material = node.GetMaterial();
    if (material != null)
        text += $", material \"{material.GetName().Contents()}\"" + (material.NumSubMtls > 0 ? $" ({material.NumSubMtls} sub-materials)" : "");
    foreach (var modifier in node.Modifiers)
        text += $", {modifier.ClassName}" + string.Concat(modifier.ParameterBlock.Parameters.Select(p => $" {p.Name}={p.Value}"));
    // Two spaces of indent per depth level.
    Console.WriteLine($"{new string(' ', depth * 2)}{node.Name}  [{text}] at {node.Position}");
    foreach (var child in node.Children)
        Print(child, depth + 1);
}

Console.WriteLine($"Imported {file}: {scene.ObleraNodes.Count} OBLERA nodes, {combineMode:G}, grouping [{string.Join(", ", grouping)}], rooms {loadRooms}, modifiers [{string.Join(", ", modifiers)}], scale {scale}");
foreach (var node in Core.RootNode.Children)
    Print(node, 0);
return 0;
