// Part of the stand-in for Visual Studio: lets a plain class stand for one of Visual Studio's interop
// interfaces. A call goes to the target's public member of the same name and arity (an indexed
// property such as get_FileNames(1) to a method FileNames(1)); any other member throws
// NotSupportedException naming it. A result typed as an interface is wrapped in turn.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
    class Proxy : RealProxy, IRemotingTypeInfo
    {
        private readonly object target;

        private Proxy(Type type, object target) : base(type)
        {
            this.target = target;
        }

        public static T Of<T>(object target)
        {
            return (T)new Proxy(typeof(T), target).GetTransparentProxy();
        }

        public static object Target(object proxy)
        {
            return ((Proxy)RemotingServices.GetRealProxy(proxy)).target;
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            var method = (MethodInfo)call.MethodBase;
            string name = call.MethodName;
            var member = Find(name.Substring(name.IndexOf('_') + 1), call.ArgCount) ?? Find(name, call.ArgCount);
            if (member == null)
                return new ReturnMessage(new NotSupportedException(method.DeclaringType.FullName + "." + name), call);
            object[] args = call.Args;
            try
            {
                object result = member.Invoke(target, args);
                if (result != null && method.ReturnType.IsInterface && method.ReturnType != typeof(IEnumerator) && !RemotingServices.IsTransparentProxy(result))
                    result = new Proxy(method.ReturnType, result).GetTransparentProxy();
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException x)
            {
                return new ReturnMessage(x.InnerException, call);
            }
        }

        private MethodInfo Find(string name, int arity)
        {
            return target.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arity);
        }

        public string TypeName { get; set; }

        // Like a COM object, it answers for any interop interface, and for none of .NET's generic ones.
        public bool CanCastTo(Type type, object proxy)
        {
            return type.IsInterface && !type.IsGenericType;
        }
    }
}
