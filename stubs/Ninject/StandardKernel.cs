// Stand-in for Ninject (not served here): the modules, bindings and kernel that the program
// calls, handing on to Microsoft.Extensions.DependencyInjection.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Activation;
using Ninject.Modules;

namespace Ninject.Activation
{
    public interface IContext
    {
    }
}

namespace Ninject.Modules
{
    public abstract class NinjectModule
    {
        internal readonly List<Ninject.Syntax.IBinding> Bindings = new List<Ninject.Syntax.IBinding>();

        public abstract void Load();

        public Ninject.Syntax.BindingSyntax<T> Bind<T>()
        {
            var binding = new Ninject.Syntax.BindingSyntax<T>();
            Bindings.Add(binding);
            return binding;
        }
    }
}

namespace Ninject.Syntax
{
    internal interface IBinding
    {
        ServiceDescriptor Describe();
    }

    /// <summary>
    /// Transient until InSingletonScope, as in Ninject.
    /// </summary>
    public sealed class BindingSyntax<T> : IBinding
    {
        private Type _implementation;
        private Func<IContext, T> _method;
        private ServiceLifetime _lifetime = ServiceLifetime.Transient;

        public BindingSyntax<T> To<TImplementation>() where TImplementation : T
        {
            _implementation = typeof(TImplementation);
            return this;
        }

        public BindingSyntax<T> ToMethod(Func<IContext, T> method)
        {
            _method = method;
            return this;
        }

        public void InSingletonScope()
        {
            _lifetime = ServiceLifetime.Singleton;
        }

        ServiceDescriptor IBinding.Describe()
        {
            // The factory gets an empty context in this stub, unlike Ninject, whose IContext
            // carries the kernel and the request.
            return _method != null
                ? new ServiceDescriptor(typeof(T), provider => _method(new StandardKernel.Context()), _lifetime)
                : new ServiceDescriptor(typeof(T), _implementation, _lifetime);
        }
    }
}

namespace Ninject
{
    public sealed class StandardKernel
    {
        private readonly ServiceProvider _provider;

        public StandardKernel(params NinjectModule[] modules)
        {
            IServiceCollection services = new ServiceCollection();
            foreach (var module in modules)
            {
                module.Load();
                module.Bindings.ForEach(binding => services.Add(binding.Describe()));
            }
            _provider = services.BuildServiceProvider();
        }

        public T Get<T>()
        {
            // A concrete type with no binding throws here, as GetRequiredService does, unlike
            // Ninject, which binds such a type to itself.
            return _provider.GetRequiredService<T>();
        }

        internal sealed class Context : IContext
        {
        }
    }
}
