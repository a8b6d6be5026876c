/*
 * Stand-in for the Ninject interception extension, written from its callers in src/: a call made on
 * a proxy, with the proxy and the instance behind it, and the kernel component that creates it.
 */
using System;
using System.Reflection;
using Ninject.Activation;
using Ninject.Components;

namespace Ninject.Extensions.Interception.Request
{
    public interface IProxyRequest
    {
        IContext Context { get; }
        object Proxy { get; }
        object Target { get; }
        MethodInfo Method { get; }
        object[] Arguments { get; }
    }

    public interface IProxyRequestFactory : INinjectComponent
    {
        IProxyRequest Create(IContext context, object proxy, object target, MethodInfo method, object[] arguments, Type[] genericArguments);
    }

    internal class ProxyRequestFactory : NinjectComponent, IProxyRequestFactory
    {
        public IProxyRequest Create(IContext context, object proxy, object target, MethodInfo method, object[] arguments, Type[] genericArguments)
        {
            return new ProxyRequest(context, proxy, target, method, arguments);
        }
    }

    internal class ProxyRequest : IProxyRequest
    {
        public ProxyRequest(IContext context, object proxy, object target, MethodInfo method, object[] arguments)
        {
            Context = context;
            Proxy = proxy;
            Target = target;
            Method = method;
            Arguments = arguments;
        }

        public IContext Context { get; }
        public object Proxy { get; }
        public object Target { get; }
        public MethodInfo Method { get; }
        public object[] Arguments { get; }
    }
}
