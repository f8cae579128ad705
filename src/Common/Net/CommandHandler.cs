/*
 * Binds a protocol command to a public instance method of the same name on a processor object. The
 * method's signature is checked by reflection once, at construction, and the method is called
 * through MethodInfo.Invoke for each packet. CallBackCommandHandler takes methods that return void
 * and receive the response body. ServiceCommandHandler takes methods that return a ushort and
 * whose parameters follow the command's request and response types, with the response as the
 * leading out parameter. A signature mismatch throws InvalidOperationException from the
 * constructor, while a processor with no matching method leaves Method null.
 */
using System;
using System.Reflection;

namespace Alvotia.EasySocket.Common.Net
{
    public abstract class CommandHandler : ICommandHandler
    {
        public ServiceFile.Command Command { get; set; }

        public MethodInfo Method { get; set; }

        public Type Class { get; set; }

        public IProcessor Processor;

        protected CommandHandler(ServiceFile.Command command, IProcessor processor)
        {
            Command = command;
            Processor = processor;

            // Records the runtime type of the processor instance, not the declared interface.
            Class = processor.GetType();
        }
    }

    public class CallBackCommandHandler : CommandHandler
    {
        public CallBackCommandHandler(ServiceFile.Command command, IProcessor processor) : base(command, processor)
        {
            // Prepare runs inside the constructor, so a bad signature makes construction itself
            // throw.
            Prepare();
        }

        public virtual void Invoke(IConnection connection, ServicePacket packet)
        {
            try
            {
                // The packet body is passed as the only argument. Its runtime type has to fit the
                // parameter checked in Prepare, or MethodInfo.Invoke throws ArgumentException.
                Method.Invoke(Processor, new[] {packet.Body});
            }
            catch (TargetInvocationException ex)
            {
                throw ex;
            }
        }

        public virtual void Prepare()
        {
            Type clazz = Processor.GetType();
            var name = Command.Name;
            MethodInfo method = null;
            try
            {
                // Looking up by name alone throws AmbiguousMatchException when the processor has
                // overloads of that name; the error is logged and rethrown.
                method = clazz.GetMethod(name);
            }
            catch (Exception e)
            {
                Log.GetLogger().ErrorFormat("{0} GetMethod err:{1} ", Command.FullName, e.ToString());
                throw e;
            }

            // A missing method or missing output type leaves Method unset, so this command has no
            // callable target.
            if (method == null)
                return;

            Type responseType = Command.OutputType;

            if (responseType == null) return;

            if (method.IsStatic | method.IsPrivate)
            {
                var e = string.Format("{0} Method must be public", Command.FullName);
                throw new InvalidOperationException(e);
            }

            if (method.ReturnType != typeof(void))
            {
                var e = string.Format("{0} Method return type  must be void", Command.FullName);
                throw new InvalidOperationException(e);
            }


            var ps = method.GetParameters();

            // Only the first parameter is compared, and it must be exactly the command's output
            // type.
            if (responseType != ps[0].ParameterType)
            {
                var e = string.Format("method {0} mismatched parameter response type: {1} != {2}", Command.FullName,
                    responseType.Name, ps[0].ParameterType);
                throw new InvalidOperationException(e);
            }


            Method = method;
        }
    }

    public class ServiceCommandHandler : CommandHandler
    {
        /// <summary>
        /// Marks which of request and response are passed to the method; the value is chosen at the
        /// end of Prepare from the command's input and output types.
        /// </summary>
        public enum ParameterTypes
        {
            None = 0,
            OnlyRequest = 1,
            OnlyResponse = 2,
            BothRequestResponse = 3
        }

        public ParameterTypes ParameterType;

        public ServiceCommandHandler(ServiceFile.Command command, IProcessor processor) : base(command, processor)
        {
            Prepare();
        }

        /// <summary>
        /// Returns the method's ushort result. Through response it hands back what the method wrote
        /// to its out parameter, or null when the command has no response.
        /// </summary>
        public virtual ushort Invoke(IConnection connection, ServicePacket packet, out object response)
        {
            try
            {
                object result =0;
                response = null;

                // Argument order follows the order Prepare checked: the response slot first, then
                // the request.
                switch (ParameterType)
                {
                    case ParameterTypes.None:
                        result = Method.Invoke(Processor, null);
                        break;
                    case ParameterTypes.OnlyRequest:
                        result = Method.Invoke(Processor, new[] {packet.Body});
                        break;
                    case ParameterTypes.OnlyResponse:
                        // An out parameter is written back into the argument array by
                        // MethodInfo.Invoke, so the response is read from responseArgs[0]
                        // afterwards.
                        object[] responseArgs = new object[1];
                        result = Method.Invoke(Processor, responseArgs);
                        response = responseArgs[0];
                        break;
                    case ParameterTypes.BothRequestResponse:
                        object[] args = new object[2] { null,packet.Body};
                        result = Method.Invoke(Processor, args);
                        response = args[0];
                        break;
                }
              
                // The unboxing cast needs result to be a boxed ushort, which the return-type check
                // in Prepare guarantees.
                return (ushort) result;
            }
            catch (TargetInvocationException ex)
            {
                throw ex;
            }
        }

        public virtual void Prepare()
        {
            Type clazz = Processor.GetType();
            var name = Command.Name;
            // Unlike the callback handler, a lookup error here is not logged; it propagates
            // straight out of the constructor.
            var method = clazz.GetMethod(name);

            if (method == null)
                return;

            Type requestType = Command.InputType;
            Type responseType = Command.OutputType;

            if (method.IsStatic | method.IsPrivate)
            {
                var e = string.Format("{0} Method must be public", Command.FullName);
                throw new InvalidOperationException(e);
            }

            if (method.ReturnType != typeof(ushort))
            {
                var e = string.Format("{0} Method return type  must be ushort", Command.FullName);
                throw new InvalidOperationException(e);
            }


            var ps = method.GetParameters();

            // With neither type present, any parameter is an error. This check runs before the
            // count check below, which would catch the same case with a different message.
            if (requestType == null && responseType == null && ps.Length != 0)
            {
                var e = string.Format("{0} Method _params must void！", Command.FullName);
                throw new InvalidOperationException(e);
            }

            bool hasRes = responseType != null;
            // One parameter is expected per type present: request and response give 2, request
            // only gives 1, response only gives 1, and neither gives 0.
            int ps_len = (requestType != null ? 1 : 0) + (hasRes ? 1 : 0);
            if (ps.Length != ps_len)
            {
                var e = string.Format("{0} Method params count mismatched need:{1} != cur:{2}", Command.FullName, ps_len, ps.Length);
                throw new InvalidOperationException(e);
            }

            // An out parameter has a by-reference type whose full name ends in "&", and the name
            // of Res is contained in that of Res&. So the response type is matched by containment
            // rather than equality.
            if (hasRes && !ps[0].ParameterType.FullName.Contains(responseType.FullName))
            {
                var e = string.Format("method {0} mismatched parameter response type: {1} != {2}", Command.FullName,
                    responseType.Name, ps[0].ParameterType);
                throw new InvalidOperationException(e);
            }

            // When both types exist, the request sits after the response, so its index is 1;
            // otherwise it is 0.
            int req_index = hasRes ? 1 : 0;
            if (requestType != null && requestType.FullName != ps[req_index].ParameterType.FullName)
            {
                var e = string.Format("method {0} mismatched parameter request type: {1} != {2}", Command.FullName,
                    requestType.Name, ps[req_index].ParameterType);
                throw new InvalidOperationException(e);
            }

            Method = method;
            // For example, a command with both an input type and an output type gets
            // BothRequestResponse, and Invoke then builds a two-slot argument array.
            if (responseType != null && requestType != null)
                ParameterType = ParameterTypes.BothRequestResponse;
            else if (responseType == null && requestType != null)
                ParameterType = ParameterTypes.OnlyRequest;
            else if (responseType != null && requestType == null)
                ParameterType = ParameterTypes.OnlyResponse;
            else
                ParameterType = ParameterTypes.None;
        }
    }
}
