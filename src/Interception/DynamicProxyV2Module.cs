/*
 * Plugs a Castle DynamicProxy class-proxy factory into Ninject interception. When Ninject
 * activates an instance, Wrap builds a subclass proxy of it and returns the proxy in its place.
 * The proxy's constructor arguments come from the binding, from matching fields of the already
 * built instance, or from the kernel. Each proxied call enters DynamicProxyV2Wrapper, which runs
 * the Ninject interceptor chain once; a per-thread marker then lets the re-entrant call on the
 * proxy reach the real method body. Accessors of [Inject] properties run on the original instance
 * instead.
 */
using Castle.DynamicProxy;
using Ninject;
using Ninject.Extensions.Interception;
using Ninject.Extensions.Interception.Attributes;
using Ninject.Extensions.Interception.Invocation;
using Ninject.Extensions.Interception.ProxyFactory;
using Ninject.Extensions.Interception.Wrapper;
using Ninject.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Utilities.Interception
{

    public class DynamicProxyV2Module : InterceptionModule
    {
        public override void Load()
        {
            base.Kernel.Components.Add<IProxyFactory, DynamicProxyV2ProxyFactory>();
            base.Load();
        }
    }

    internal class DynamicProxyV2ProxyFactory : DynamicProxyProxyFactory
    {
        private static readonly ProxyGenerationOptions ProxyOptions = ProxyGenerationOptions.Default;
        /// <summary>
        /// One generator per factory, so Castle caches generated proxy types and reuses them for
        /// the factory's lifetime.
        /// </summary>
        private ProxyGenerator _generator = new ProxyGenerator(new DefaultProxyBuilder(new ModuleScope(false, true)));

        public DynamicProxyV2ProxyFactory(IKernel kernel) : base(kernel)
        {
        }

        public override void Dispose(bool disposing)
        {
            if (disposing && !base.IsDisposed)
            {
                _generator = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Same lookup as in LogAttribute: the first field of exactly the given type, searching up
        /// through base classes because GetFields omits their private fields.
        /// </summary>
        private static FieldInfo FindField(Type onType, Type ofType)
        {
            var fields = onType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var fieldInfo in fields.Where(fieldInfo => fieldInfo.FieldType == ofType))
            {
                return fieldInfo;
            }

            //Search the base type
            var parent = onType.BaseType;
            if (parent != null)
                return FindField(parent, ofType);

            //Ok, didn't find it
            return null;
        }

        public override void Wrap(Ninject.Activation.IContext context, Ninject.Activation.InstanceReference reference)
        {
            // Interceptor instances are never proxied themselves.
            if (reference.Instance is Ninject.Extensions.Interception.IInterceptor)
                return;

            var wrapper = new DynamicProxyV2Wrapper(base.Kernel, context, reference.Instance);
            // A class proxy is a subclass whose base constructor must run, so arguments are
            // gathered for the first public constructor of the concrete type; First throws if
            // there is none.
            var constructorParameterInfoList =
                reference.Instance.GetType().GetConstructors().First().GetParameters().ToList();
            var constructorArguments = context.Parameters.OfType<ConstructorArgument>().ToList();
            var args = new List<object>();
            foreach (var parameterInfo in constructorParameterInfoList)
            {
                var arg =
                    constructorArguments.FirstOrDefault(
                        x => x.Name == parameterInfo.Name);

                // An explicit ConstructorArgument with the same parameter name takes priority, and
                // its value is resolved for this context.
                if (arg != null)
                {
                    args.Add(arg.GetValue(context, null));
                    continue;
                }

                // Otherwise the proxy reuses the dependency the real instance already holds: a
                // constructor taking ILogManager on a class with an ILogManager field gets that
                // field's value. Only when no field matches, or its value is null, is a new value
                // resolved from the kernel.
                object val = null;
                var fieldInfo = FindField(reference.Instance.GetType(), parameterInfo.ParameterType);
                if (fieldInfo != null)
                {
                    val = fieldInfo.GetValue(reference.Instance);
                }

                if (val == null)
                {
                    val = Kernel.Get(parameterInfo.ParameterType);
                }

                args.Add(val);
            }

            // The concrete type is subclassed, for a class binding as for an interface binding, so
            // the proxy runs the implementation's bodies; only virtual members reach the wrapper.
            var proxiedType = reference.Instance.GetType();

            // Callers receive the proxy, while the wrapper keeps the original instance as its
            // target.
            reference.Instance = _generator.CreateClassProxy(proxiedType, ProxyOptions, args.ToArray(), wrapper);
        }
    }

    internal class DynamicProxyV2Wrapper : StandardWrapper, global::Castle.DynamicProxy.IInterceptor
    {
        /// <summary>
        /// One static lock, shared by all wrappers, guards each wrapper's per-thread dictionaries.
        /// </summary>
        static readonly object Locker = new object();

        /// <summary>
        /// Keyed by managed thread id, so each thread keeps its own marker of the call being routed
        /// through interceptors; entries are overwritten or set to null, never removed.
        /// </summary>
        private readonly Dictionary<int, string> _invocationMethodNameDictionary = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _invocationTargetTypeNameDictionary = new Dictionary<int, string>();

        public DynamicProxyV2Wrapper(IKernel kernel, Ninject.Activation.IContext context, object instance) : base(kernel, context, instance)
        {
        }

        private string InvocationMethodName
        {
            get
            {
                lock (Locker)
                {
                    if (_invocationMethodNameDictionary.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                    {
                        return _invocationMethodNameDictionary[Thread.CurrentThread.ManagedThreadId];
                    }
                    return null;
                }
            }
            set
            {
                lock (Locker)
                {
                    _invocationMethodNameDictionary[Thread.CurrentThread.ManagedThreadId] = value;                    
                }
            }
        }

        private string InvocationTargetTypeName
        {
            get
            {
                lock (Locker)
                {
                    if (_invocationTargetTypeNameDictionary.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                    {
                        return _invocationTargetTypeNameDictionary[Thread.CurrentThread.ManagedThreadId];
                    }
                    return null;
                }
            }
            set
            {
                lock (Locker)
                {
                    _invocationTargetTypeNameDictionary[Thread.CurrentThread.ManagedThreadId] = value;
                }
            }
        }

        public void Intercept(global::Castle.DynamicProxy.IInvocation castleInvocation)
        {
            // A match means this is the re-entry from InvocationOn calling the method on the
            // proxy. The marker is cleared, so a later recursive call is intercepted again, and
            // Proceed runs the class's own method body. Example: the first call to Save sets the
            // marker to (proxy type, Save) and runs the interceptors; their last step calls Save
            // on the proxy, which arrives here with a match and executes the body.
            if (InvocationTargetTypeName == castleInvocation.InvocationTarget.GetType().Name && InvocationMethodName == castleInvocation.Method.Name)
            {
                InvocationTargetTypeName = null;
                InvocationMethodName = null;
                castleInvocation.Proceed();
            }
            else
            {
                InvocationTargetTypeName = castleInvocation.InvocationTarget.GetType().Name;
                InvocationMethodName = castleInvocation.Method.Name;
                // Runs the Ninject interceptor chain, which ends in CallTargetMethod; its return
                // value is copied back for the original caller.
                var request = this.CreateRequest(castleInvocation);
                var ninjectInvocation = this.CreateInvocation(request);
                try
                {
                    ninjectInvocation.Proceed();
                    castleInvocation.ReturnValue = ninjectInvocation.ReturnValue;
                }
                finally
                {
                    // Injected property accessors run on the original instance and never re-enter,
                    // nor does a call whose interceptor throws or returns without proceeding, so
                    // the marker they set is cleared here instead.
                    InvocationTargetTypeName = null;
                    InvocationMethodName = null;
                }
            }
        }

        /// <summary>
        /// True when the method is a get_ or set_ accessor and a property named after that
        /// four-character prefix, looked up on the target type, carries InjectAttribute directly or
        /// by inheritance. There may be none of that name, or several where one hides another.
        /// </summary>
        private bool IsInjectedProperty(Ninject.Extensions.Interception.Request.IProxyRequest request)
        {
            return (request.Method.Name.StartsWith("get_", StringComparison.InvariantCultureIgnoreCase) ||
                    request.Method.Name.StartsWith("set_", StringComparison.InvariantCultureIgnoreCase)) &&
                   request.Target.GetType().GetProperties()
                       .Where(x => x.Name == request.Method.Name.Substring(4))
                       .Any(x => x.GetCustomAttributes(typeof (InjectAttribute), true).Length > 0);
        }

        private Ninject.Extensions.Interception.Request.IProxyRequest CreateRequest(global::Castle.DynamicProxy.IInvocation castleInvocation)
        {
            // The request carries the proxy and the original instance separately, which lets
            // InvocationOn pick either one as the call target.
            return this.Context.Kernel.Components.Get<Ninject.Extensions.Interception.Request.IProxyRequestFactory>().Create(this.Context, castleInvocation.Proxy, this.Instance, castleInvocation.GetConcreteMethod(), castleInvocation.Arguments, castleInvocation.GenericArguments);
        }

        public override Ninject.Extensions.Interception.IInvocation CreateInvocation(Ninject.Extensions.Interception.Request.IProxyRequest request)
        {
            // The value passed as onProxy is true for every call except injected property
            // accessors.
            var invocationOnProxy = !IsInjectedProperty(request);
            var components = request.Context.Kernel.Components;
            var interceptors = components.Get<Ninject.Extensions.Interception.Registry.IAdviceRegistry>().GetInterceptors(request);
            var injector = components.Get<Ninject.Extensions.Interception.Injection.IInjectorFactory>().GetInjector(request.Method);
            return new InvocationOn(request, injector, interceptors, invocationOnProxy);
        }
    }

    internal class InvocationOn : Invocation
    {
        private readonly bool _onProxy;

        public InvocationOn(Ninject.Extensions.Interception.Request.IProxyRequest request, Ninject.Extensions.Interception.Injection.IMethodInjector injector, IEnumerable<Ninject.Extensions.Interception.IInterceptor> interceptors, bool onProxy) : base(request, injector, interceptors)
        {
            _onProxy = onProxy;
        }

        /// <summary>
        /// Runs after the interceptors. On the proxy it re-enters DynamicProxyV2Wrapper.Intercept,
        /// which then proceeds to the method body; otherwise it invokes the original instance
        /// directly.
        /// </summary>
        protected override object CallTargetMethod()
        {
            if (_onProxy)
            {
                return this.Injector.Invoke(Request.Proxy, Request.Arguments);
            }
            else
            {
                return this.Injector.Invoke(Request.Target, Request.Arguments);
            }
        }
    }
}
