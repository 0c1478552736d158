using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Oblera.Max.BridgeUI.Tests
{
	/// <summary>
	/// WPF does not exist on .NET 10 here, yet the view model's Dismiss names BridgeWindow.Events.CloseRequested,
	/// a class nested in a Window subclass, whose loading needs the names System.Windows.Window and
	/// IComponentConnector. This gives the runtime two empty assemblies holding only those names; nothing WPF runs.
	/// </summary>
	internal static class WpfTypeNames
	{
		[ModuleInitializer]
		internal static void Register()
		{
			AssemblyLoadContext.Default.Resolving += (context, name) =>
			{
				if (name.Name != "PresentationFramework" && name.Name != "System.Xaml")
					return null;
				var assembly = new PersistedAssemblyBuilder(new AssemblyName(name.Name) { Version = name.Version }, typeof(object).Assembly);
				var module = assembly.DefineDynamicModule(name.Name);
				if (name.Name == "PresentationFramework")
				{
					module.DefineType("System.Windows.Window", TypeAttributes.Public | TypeAttributes.Class).CreateType();
				}
				else
				{
					var connector = module.DefineType("System.Windows.Markup.IComponentConnector", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract);
					const MethodAttributes attributes = MethodAttributes.Public | MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.HideBySig;
					connector.DefineMethod("InitializeComponent", attributes);
					connector.DefineMethod("Connect", attributes, typeof(void), new[] { typeof(int), typeof(object) });
					connector.CreateType();
				}
				var stream = new MemoryStream();
				assembly.Save(stream);
				stream.Position = 0;
				return context.LoadFromStream(stream);
			};
		}
	}
}
