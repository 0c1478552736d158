// Stand-in for Prism's container abstraction (Prism.Ioc): registered instances, and classes
// built through their constructor from what is registered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Ioc
{
	public interface IContainerRegistry
	{
		IContainerRegistry RegisterInstance(Type type, object instance);
	}

	public interface IContainerProvider
	{
		object Resolve(Type type);
	}

	public static class ContainerExtensions
	{
		public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance)
			=> registry.RegisterInstance(typeof(T), instance);

		public static T Resolve<T>(this IContainerProvider provider)
			=> (T)provider.Resolve(typeof(T));
	}

	public class Container : IContainerRegistry, IContainerProvider
	{
		private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

		public IContainerRegistry RegisterInstance(Type type, object instance)
		{
			_instances[type] = instance;
			return this;
		}

		/// <summary>
		/// A registered type gives its instance; a concrete class is built through its public
		/// constructor with the most parameters, each resolved in turn.
		/// </summary>
		public object Resolve(Type type)
		{
			if (_instances.TryGetValue(type, out var instance))
				return instance;
			if (type.IsAbstract || type.IsInterface)
				throw new InvalidOperationException($"Nothing is registered for {type.FullName}.");
			var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
				?? throw new InvalidOperationException($"{type.FullName} has no public constructor.");
			return ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
		}
	}
}
