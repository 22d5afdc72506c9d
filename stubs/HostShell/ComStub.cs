// Stands in for the VS shell's COM objects: one transparent proxy answers any interface; the
// handler takes the member name and its arguments (setting out arguments in place) and returns the
// result, or Default for S_OK / null / zero.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace HostShell
{
    public sealed class ComStub : RealProxy, IRemotingTypeInfo
    {
        public static readonly object Default = new object();
        private readonly Func<string, object[], object> _handler;
        public object Tag { get; private set; }

        private ComStub(Type type, Func<string, object[], object> handler) : base(type) { _handler = handler; }

        public static T Create<T>(Func<string, object[], object> handler, object tag = null)
            => (T)new ComStub(typeof(T), handler ?? ((n, a) => Default)) { Tag = tag }.GetTransparentProxy();

        public static object TagOf(object proxy) => RemotingServices.IsTransparentProxy(proxy) ? (RemotingServices.GetRealProxy(proxy) as ComStub)?.Tag : null;

        public string TypeName { get; set; }
        /// <summary>
        /// Casts to any interface succeed, unlike a real COM object, whose QueryInterface refuses
        /// an interface it does not implement, so that the cast throws InvalidCastException.
        /// </summary>
        public bool CanCastTo(Type fromType, object o) => true;

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var m = (MethodInfo)call.MethodBase;
            var args = (object[])call.Args.Clone();
            object r;
            if (m.Name == "GetHashCode" && args.Length == 0) r = RuntimeHelpers.GetHashCode(this);
            else if (m.Name == "Equals" && args.Length == 1) r = args[0] != null && RemotingServices.IsTransparentProxy(args[0]) && RemotingServices.GetRealProxy(args[0]) == this;
            else if (m.Name == "ToString" && args.Length == 0) r = "ComStub(" + GetProxiedType().Name + ")";
            else r = _handler(m.Name, args);
            // A member the handler leaves to Default succeeds with zero or null and does no work.
            if (r == Default) r = m.ReturnType == typeof(void) ? null : m.ReturnType.IsValueType ? Activator.CreateInstance(m.ReturnType) : null;
            var ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++)
                if (args[i] == null && ps[i].ParameterType.IsByRef && ps[i].ParameterType.GetElementType().IsValueType)
                    args[i] = Activator.CreateInstance(ps[i].ParameterType.GetElementType());
            return new ReturnMessage(r, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
