/*
 * Stand-in for the Ninject interception extension, written from its callers in src/: what a proxy
 * keeps of the instance it stands for, and how it turns a call into an invocation.
 */
using Ninject.Activation;
using Ninject.Extensions.Interception.Request;

namespace Ninject.Extensions.Interception.Wrapper
{
    public abstract class StandardWrapper
    {
        protected StandardWrapper(IKernel kernel, IContext context, object instance)
        {
            Context = context;
            Instance = instance;
        }

        public IContext Context { get; }
        public object Instance { get; }

        public abstract IInvocation CreateInvocation(IProxyRequest request);
    }
}
