using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens the channel to the application server: servidor is its host, puerto its port. The
    /// contract requires a session, which NetTcpBinding carries.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/KNmServiWCF"));
            TiposConocidos.Aplicar(factory.Endpoint);
            Channel = (T)new CanalDiferido(factory).GetTransparentProxy();
        }

        /// <summary>
        /// Creates the channel on its first call, as .NET connects it: Mono connects a session
        /// channel as soon as it is created. A server that cannot be reached then fails that call
        /// with an EndpointNotFoundException, a CommunicationException.
        /// </summary>
        class CanalDiferido : RealProxy, IRemotingTypeInfo
        {
            readonly ChannelFactory<T> factory;
            T canal;

            public CanalDiferido(ChannelFactory<T> factory) : base(typeof(T))
            {
                this.factory = factory;
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type tipo, object o)
            {
                return tipo.IsAssignableFrom(typeof(T)) || tipo.IsAssignableFrom(typeof(IClientChannel));
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage llamada = (IMethodCallMessage)msg;
                try
                {
                    // A channel not yet created has nothing to abort.
                    if (canal == null && llamada.MethodName == "Abort")
                        return new ReturnMessage(null, null, 0, llamada.LogicalCallContext, llamada);
                    if (canal == null)
                        canal = factory.CreateChannel();
                    object[] args = llamada.Args;
                    object ret = llamada.MethodBase.Invoke(canal, args);
                    return new ReturnMessage(ret, args, args.Length, llamada.LogicalCallContext, llamada);
                }
                catch (TargetInvocationException e)
                {
                    return new ReturnMessage(e.InnerException, llamada);
                }
                catch (SocketException e)
                {
                    return new ReturnMessage(new EndpointNotFoundException(e.Message, e), llamada);
                }
            }
        }
    }

    /// <summary>
    /// Hands each operation's ServiceKnownType types to its serializer, as .NET does. Mono's
    /// formatter leaves them out for synchronous operations, so an object holding an object[]
    /// could not be sent or read.
    /// </summary>
    public class TiposConocidos : DataContractSerializerOperationBehavior
    {
        readonly ICollection<Type> tipos;

        public TiposConocidos(OperationDescription operacion) : base(operacion)
        {
            tipos = operacion.KnownTypes;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, knownTypes.Union(tipos).ToList());
        }

        public static void Aplicar(ServiceEndpoint punto)
        {
            foreach (OperationDescription operacion in punto.Contract.Operations)
            {
                operacion.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operacion.Behaviors.Add(new TiposConocidos(operacion));
            }
        }
    }
}
