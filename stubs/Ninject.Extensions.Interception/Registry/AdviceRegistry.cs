/*
 * Stand-in for the Ninject interception extension, written from its callers in src/: the kernel
 * component that picks the interceptors of a call from the attributes on its method and class.
 */
using System.Collections.Generic;
using System.Linq;
using Ninject.Components;
using Ninject.Extensions.Interception.Attributes;
using Ninject.Extensions.Interception.Request;

namespace Ninject.Extensions.Interception.Registry
{
    public interface IAdviceRegistry : INinjectComponent
    {
        ICollection<IInterceptor> GetInterceptors(IProxyRequest request);
    }

    internal class AdviceRegistry : NinjectComponent, IAdviceRegistry
    {
        public ICollection<IInterceptor> GetInterceptors(IProxyRequest request)
        {
            return request.Method.GetCustomAttributes(typeof(InterceptAttribute), true)
                .Concat(request.Target.GetType().GetCustomAttributes(typeof(InterceptAttribute), true))
                .Cast<InterceptAttribute>()
                .Select(attribute => attribute.CreateInterceptor(request))
                .ToList();
        }
    }
}
