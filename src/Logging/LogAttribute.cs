/*
 * Marks classes or methods for logging. When Ninject builds an interceptor for a proxied call, the
 * attribute hands its Timed, Args, EatException, EntryOnly and Level settings to an
 * ILogInterceptor; the constructor defaults are the same as LogInterceptor's.
 */
using System;
using System.Linq;
using System.Reflection;
using Ninject;
using Ninject.Extensions.Interception;
using Ninject.Extensions.Interception.Attributes;
using Ninject.Extensions.Interception.Request;
using Utilities.Interfaces;

namespace Utilities.Logging
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class LogAttribute : InterceptAttribute
    {
        public LogAttribute()
        {
            Timed = true;
            Args = false;
            EatException = false;
            EntryOnly = false;
            Level = MessageLevel.Debug;
        }

        public bool Timed { get; set; }
        public bool Args { get; set; }
        public bool EatException { get; set; }
        public bool EntryOnly { get; set; }
        public MessageLevel Level { get; set; }

        public override IInterceptor CreateInterceptor(IProxyRequest request)
        {
            // Uses the target's own ILogManager field when it has one, so log lines go through the
            // same manager the target uses; only when no such field exists is an ILogInterceptor
            // resolved from the kernel.
            var loggingMember = FindField(request.Target.GetType(), typeof(ILogManager));

            ILogInterceptor interceptor;
            if (loggingMember != null)
            {
                interceptor = new LogInterceptor((ILogManager)loggingMember.GetValue(request.Target));
            }
            else
            {
                interceptor = request.Context.Kernel.Get<ILogInterceptor>();
            }


            interceptor.Timed = Timed;
            interceptor.Args = Args;
            interceptor.EatException = EatException;
            interceptor.EntryOnly = EntryOnly;
            interceptor.Level = Level;

            return interceptor;
        }

        static FieldInfo FindField(Type onType, Type ofType)
        {
            // Matches the exact field type, not assignable types, and returns the first hit. The
            // climb to BaseType is needed because GetFields does not return private fields
            // declared on base classes. Returns null after the top of the hierarchy.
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
    }
}
