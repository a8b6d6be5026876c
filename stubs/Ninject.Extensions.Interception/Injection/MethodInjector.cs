/*
 * Stand-in for the Ninject interception extension, written from its callers in src/: calls a
 * method by reflection, and the kernel component that hands out such callers.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Ninject.Components;

namespace Ninject.Extensions.Interception.Injection
{
    public interface IMethodInjector
    {
        object Invoke(object target, object[] arguments);
    }

    public interface IInjectorFactory : INinjectComponent
    {
        IMethodInjector GetInjector(MethodInfo method);
    }

    internal class InjectorFactory : NinjectComponent, IInjectorFactory
    {
        public IMethodInjector GetInjector(MethodInfo method)
        {
            return new MethodInjector(method);
        }
    }

    internal class MethodInjector : IMethodInjector
    {
        private readonly MethodInfo _method;

        public MethodInjector(MethodInfo method)
        {
            _method = method;
        }

        /// <summary>
        /// A virtual method runs the target's override; the method's own exception comes out as
        /// it was thrown rather than wrapped.
        /// </summary>
        public object Invoke(object target, object[] arguments)
        {
            try
            {
                return _method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
