using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Lifetime of a registered service.
    /// </summary>
    public enum RegisterScope
    {
        Singleton,
        Scoped,
        /// <summary>
        /// One instance per web request.
        /// </summary>
        Request = Scoped,
        Transient
    }

    /// <summary>
    /// Lifetime of a registered service.
    /// </summary>
    public enum ServiceLifetimeScope
    {
        Singleton = (int)RegisterScope.Singleton,
        Scoped = (int)RegisterScope.Scoped,
        Transient = (int)RegisterScope.Transient
    }

    /// <summary>
    /// Registers the class with the service container, as itself and as each of <see cref="Types"/>.
    /// A class without a scope is a singleton.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(params Type[] types)
        {
            Types = types;
        }

        public RegisterAttribute(RegisterScope scope, params Type[] types) : this(types)
        {
            Scope = scope;
        }

        public RegisterAttribute(ServiceLifetimeScope scope, params Type[] types) : this((RegisterScope)scope, types)
        {
        }

        public RegisterScope? Scope { get; }

        public Type[] Types { get; set; }
    }

    /// <inheritdoc/>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class RegisterAttribute<TService> : RegisterAttribute
    {
        public RegisterAttribute() : base(typeof(TService))
        {
        }
    }

    public static class RegisterAttributeServiceCollectionExtensions
    {
        /// <summary>
        /// Adds every class of the assembly that carries <see cref="RegisterAttribute"/>; one that is
        /// also a hosted service is started with the host.
        /// </summary>
        public static IServiceCollection AddRegisteredServices(this IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
            {
                var attributes = type.GetCustomAttributes<RegisterAttribute>(false).ToArray();
                if (attributes.Length == 0)
                    continue;

                // Partial classes may carry the attribute more than once: the named scope and all named types count.
                RegisterScope scope = attributes.Select(attribute => attribute.Scope).FirstOrDefault(s => s.HasValue) ?? RegisterScope.Singleton;
                var lifetime = scope switch
                {
                    RegisterScope.Scoped => ServiceLifetime.Scoped,
                    RegisterScope.Transient => ServiceLifetime.Transient,
                    _ => ServiceLifetime.Singleton
                };

                services.TryAdd(new ServiceDescriptor(type, type, lifetime));

                var contracts = new HashSet<Type>(attributes.SelectMany(attribute => attribute.Types ?? Type.EmptyTypes));
                contracts.Remove(type);
                foreach (var contract in contracts)
                    services.Add(new ServiceDescriptor(contract, provider => provider.GetRequiredService(type), lifetime));

                if (typeof(IHostedService).IsAssignableFrom(type))
                    services.AddSingleton(typeof(IHostedService), provider => provider.GetRequiredService(type));
            }

            return services;
        }
    }
}
