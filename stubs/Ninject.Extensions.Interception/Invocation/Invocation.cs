/*
 * Stand-in for the Ninject interception extension, written from its callers in src/: one
 * intercepted call, passed along its chain of interceptors and then to the target method.
 */
using System.Collections.Generic;
using System.Linq;
using Ninject.Extensions.Interception.Injection;
using Ninject.Extensions.Interception.Request;

namespace Ninject.Extensions.Interception.Invocation
{
    public abstract class Invocation : IInvocation
    {
        private readonly IList<IInterceptor> _interceptors;
        private int _next;

        protected Invocation(IProxyRequest request, IMethodInjector injector, IEnumerable<IInterceptor> interceptors)
        {
            Request = request;
            Injector = injector;
            _interceptors = interceptors.ToList();
        }

        public IProxyRequest Request { get; }
        public object ReturnValue { get; private set; }
        protected IMethodInjector Injector { get; }

        /// <summary>
        /// Each interceptor's own call of Proceed moves on to the next one; the last one's reaches
        /// CallTargetMethod, whose result becomes the return value.
        /// </summary>
        public void Proceed()
        {
            if (_next < _interceptors.Count)
                _interceptors[_next++].Intercept(this);
            else
                ReturnValue = CallTargetMethod();
        }

        protected abstract object CallTargetMethod();
    }
}
