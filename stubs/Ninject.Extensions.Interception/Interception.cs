/*
 * Stand-in for the Ninject interception extension, written from its callers in src/: the
 * interceptor contract, and the module that plugs interception into a kernel. Interception needs a
 * kernel IProxyFactory, which a subclass such as DynamicProxyV2Module adds before it calls Load.
 */
using System.Linq;
using System.Reflection;
using Ninject.Activation;
using Ninject.Activation.Strategies;
using Ninject.Extensions.Interception.Attributes;
using Ninject.Extensions.Interception.Injection;
using Ninject.Extensions.Interception.ProxyFactory;
using Ninject.Extensions.Interception.Registry;
using Ninject.Extensions.Interception.Request;
using Ninject.Modules;

namespace Ninject.Extensions.Interception
{
    public interface IInterceptor
    {
        void Intercept(IInvocation invocation);
    }

    public interface IInvocation
    {
        IProxyRequest Request { get; }
        object ReturnValue { get; }

        /// <summary>
        /// Hands the call to the next interceptor, or after the last one to the target method.
        /// </summary>
        void Proceed();
    }

    /// <summary>
    /// Abstract, so the kernel's scan of extension assemblies does not load it on its own.
    /// </summary>
    public abstract class InterceptionModule : NinjectModule
    {
        public override void Load()
        {
            Kernel.Components.Add<IProxyRequestFactory, ProxyRequestFactory>();
            Kernel.Components.Add<IAdviceRegistry, AdviceRegistry>();
            Kernel.Components.Add<IInjectorFactory, InjectorFactory>();
            Kernel.Components.Add<IActivationStrategy, ProxyActivationStrategy>();
        }
    }

    /// <summary>
    /// Runs last in the activation pipeline and lets the kernel's proxy factory put a proxy in place
    /// of every instance whose class, or one of whose methods, is marked for interception.
    /// </summary>
    internal class ProxyActivationStrategy : ActivationStrategy
    {
        public override void Activate(IContext context, InstanceReference reference)
        {
            var type = reference.Instance.GetType();
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (type.IsDefined(typeof(InterceptAttribute), true) || methods.Any(method => method.IsDefined(typeof(InterceptAttribute), true)))
                context.Kernel.Components.Get<IProxyFactory>().Wrap(context, reference);
        }
    }
}
