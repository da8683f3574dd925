// Stand-in for Prism's container abstractions: singleton registration, named dialog views and
// constructor injection, as far as App uses them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Ioc
{
    /// <summary>
    /// Resolves registered types and builds unregistered classes through their largest constructor.
    /// </summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }

    /// <summary>
    /// Registrations made by the application at startup.
    /// </summary>
    public interface IContainerRegistry
    {
        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        void RegisterDialog<TView>(string name);
    }

    /// <summary>
    /// The container behind PrismApplication.Container.
    /// </summary>
    public class Container : IContainerProvider, IContainerRegistry
    {
        private readonly Dictionary<Type, Type> _singletonTypes = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();
        private readonly Dictionary<string, Type> _namedTypes = new Dictionary<string, Type>();

        public Container()
        {
            _singletons[typeof(IContainerProvider)] = this;
        }

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            _singletonTypes[typeof(TFrom)] = typeof(TTo);
        }

        public void RegisterDialog<TView>(string name)
        {
            _namedTypes[name] = typeof(TView);
        }

        public object Resolve(Type type)
        {
            if (_singletons.TryGetValue(type, out object instance))
            {
                return instance;
            }

            if (_singletonTypes.TryGetValue(type, out Type implementation))
            {
                instance = Create(implementation);
                _singletons[type] = instance;
                return instance;
            }

            return Create(type);
        }

        public object Resolve(Type type, string name)
        {
            // Only the name is looked up and the type argument is ignored, whereas Prism keys a
            // named registration by type and name together.
            if (!_namedTypes.TryGetValue(name, out Type implementation))
            {
                throw new InvalidOperationException($"Nothing is registered under the name '{name}'.");
            }

            return Create(implementation);
        }

        private object Create(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (type.IsAbstract || constructor == null)
            {
                throw new InvalidOperationException($"{type.FullName} is not registered and cannot be created.");
            }

            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider container)
        {
            return (T)container.Resolve(typeof(T));
        }
    }
}
