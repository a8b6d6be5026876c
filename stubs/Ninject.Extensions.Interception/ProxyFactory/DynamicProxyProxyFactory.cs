/*
 * Stand-in for the Ninject interception extension, written from its callers in src/: the kernel
 * component that puts a proxy in place of an activated instance. Subclasses build the proxy.
 */
using Ninject.Activation;
using Ninject.Components;

namespace Ninject.Extensions.Interception.ProxyFactory
{
    public interface IProxyFactory : INinjectComponent
    {
        void Wrap(IContext context, InstanceReference reference);
    }

    public abstract class DynamicProxyProxyFactory : NinjectComponent, IProxyFactory
    {
        protected DynamicProxyProxyFactory(IKernel kernel)
        {
            Kernel = kernel;
        }

        public IKernel Kernel { get; }

        public abstract void Wrap(IContext context, InstanceReference reference);
    }
}
