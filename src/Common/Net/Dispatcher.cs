/*
 * Base for dispatchers that route packets to handlers built per protocol command, creating
 * processor objects lazily from types found under a base processor type. RegistHandlers must run
 * before GetProcessor is used, because it fills ProcessorTypes. Subclasses decide how a command
 * name maps to a class name and how a handler is built.
 */
using System;
using System.Collections.Generic;

namespace Alvotia.EasySocket.Common.Net
{
	public abstract class Dispatcher : IDispatcher
	{
		protected List<Type> ProcessorTypes;

		public abstract void Dispath(IConnection connection, IPacket packet);

		protected abstract string GetProcessorClassName(string name);
		protected abstract ICommandHandler CreateCommandHandler(ServiceFile.Command command);

	    public Protocol Protocol { get; set; }

		private readonly Dictionary<string, IProcessor> _processors = new Dictionary<string, IProcessor>();
		public string ProcessorAssembly = null;


		public Dispatcher.OnErrorAction OnError;
		public Dispatcher.OnBeforeInvokeAcion OnBeforeInvoke;

		protected Dispatcher(Protocol protocol,Type type)
		{
			Protocol=protocol; 
		    _processorType = type;
		}

		protected IProcessor GetProcessor(string name)
		{
			IProcessor p;
			// A name with no matching class is cached as null too, so the type list is searched
			// only once per name.
			if (_processors.TryGetValue(name, out p))
			{
				return p;
			}
			string className = GetProcessorClassName(name);
		    // Matches on the simple type name, and the first match wins. Activator.CreateInstance
		    // builds it with its public parameterless constructor.
		    var value = ProcessorTypes.Find(l => l.Name == className);
			if (value == null)
			{
				_processors[name] = null;
				return null;
			}
			p = (IProcessor)Activator.CreateInstance(value);
			_processors[name] = p;
			return p;
		}

		//------------------------------------------------------------------------------
		public delegate void OnErrorAction(ServiceConnection connection, ServicePacket packet);

		public delegate void OnBeforeInvokeAcion(ServiceConnection connection, ServicePacket packet);

		private readonly Type _processorType;

		public void RegistHandlers()
		{
			ProcessorTypes = Util.GetSubClasses(_processorType, ProcessorAssembly);

			foreach (KeyValuePair<ushort, ServiceFile.Command> cmd in Protocol.Commands)
			{
				ServiceFile.Command v = cmd.Value;
				// A command whose handler cannot be built is printed to the console and skipped,
				// and its Handler keeps whatever it held before.
				try
				{
					v.Handler = CreateCommandHandler(v);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
				}
			}
		}
	}
}
