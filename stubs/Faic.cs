// Stand-in for the signal framework Ixvera.Faic.Core: a client and a server are connected as
// peers, and Send delivers a signal's data to the peer's method marked [IncomingSignal] with the
// signal's name.
using System;
using System.Linq;
using System.Reflection;
using Ixvera.Faic.Core.Attributes;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Faic.Core
{
    public abstract class Client
    {
        internal Server mPeer;

        protected void Send(string signal, Type dataType, object data, bool hideDataLogging, string typeName)
        {
            Signal.Deliver(mPeer, signal, data, hideDataLogging, typeName);
        }
    }

    public abstract class Server
    {
        internal Client mPeer;

        protected void Send(string signal, Type dataType, object data, bool hideDataLogging, string typeName)
        {
            Signal.Deliver(mPeer, signal, data, hideDataLogging, typeName);
        }
    }

    internal static class Signal
    {
        public static void Deliver(object peer, string signal, object data, bool hideDataLogging, string typeName)
        {
            Dus.Trace2($"{signal} ({typeName}) {(hideDataLogging ? "" : data)}");
            if (peer == null)
            {
                Dus.Trace2($"{signal}: no peer connected, signal dropped");
                return;
            }
            // The attribute sits on the generated abstract declaration, which inherit: true finds
            // through the override.
            MethodInfo method = peer.GetType().GetMethods()
                .Single(m => m.GetCustomAttribute<IncomingSignalAttribute>(true)?.Name == signal);
            method.Invoke(peer, BindingFlags.DoNotWrapExceptions, null, new[] { data }, null);
        }
    }
}

namespace Ixvera.Faic.Core.Attributes
{
    public class FaicTypeAttribute : Attribute
    {
        public string TypeName { get; set; }
        public int Rank { get; set; }
    }

    public class MemberAttribute : Attribute
    {
        public string Name { get; set; }
        public Type BaseDataType { get; set; }
    }

    public class VersionAttribute : Attribute
    {
        public string Version { get; set; }
        public string InterfaceName { get; set; }
    }

    public class InterfaceAttribute : Attribute
    {
        public string Name { get; set; }
        public int MinimalEngineVersion { get; set; }
        public int GeneratorVersion { get; set; }
    }

    public class IncomingSignalAttribute : Attribute
    {
        public string Name { get; set; }
        public Type BaseDataType { get; set; }
        public bool HideDataLogging { get; set; }
    }

    public class EnumValueAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
