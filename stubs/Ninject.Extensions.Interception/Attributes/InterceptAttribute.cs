/*
 * Stand-in for the Ninject interception extension, written from its callers in src/: an attribute
 * on a class or method that creates the interceptor for each intercepted call.
 */
using System;
using Ninject.Extensions.Interception.Request;

namespace Ninject.Extensions.Interception.Attributes
{
    public abstract class InterceptAttribute : Attribute
    {
        public abstract IInterceptor CreateInterceptor(IProxyRequest request);
    }
}
