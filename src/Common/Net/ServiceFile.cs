/*
 * Loads a service description from XML into commands that can be looked up by 16-bit id or by
 * "Service.Command" name. ServiceSet reads the root, each Service reads its command elements, and
 * ServiceSet then fills in each command's full id, names and timeout. Each Command also records
 * CLR input and output types, mapped to packet body types by GuessType. A timeout is inherited
 * from command to service to root, ending at DefaultTimeout.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using ProtoBuf;

namespace Alvotia.EasySocket.Common.Net
{
    public class ServiceFile
    {
        /// <summary>
        /// Milliseconds used when no level of the XML gives a timeout.
        /// </summary>
        public const long DefaultTimeout = 12000;
        /// <summary>
        /// Marks a timeout attribute as absent, so the next level up supplies the value.
        /// </summary>
        public const long InvalidTimeout = -1;

        private readonly string _xmlFile;
        private ServiceSet _services;

        public ServiceSet Services
        {
            get
            {
                // The constructor already calls Init, so this locked reload only runs while
                // _services is null.
                if (_services == null)
                {
                    lock (this)
                    {
                        if (_services == null)
                        {
                            Init();
                        }
                    }
                }

                return _services;
            }
        }


        /// <summary>
        /// A present but non-numeric attribute makes long.Parse throw instead of falling back.
        /// </summary>
        private static long GetTimeout(Dictionary<string, string> attrs)
        {
            string value;
            return attrs.TryGetValue("timeout", out value) ? long.Parse(value) : InvalidTimeout;
        }


        public ServiceFile(string xmlfile)
        {
            _xmlFile = xmlfile;
            Init();
        }

        private void Init()
        {
            var ss = new ServiceSet();
            XElement root = Util.LoadXmlConfig(_xmlFile);
            ss.Read(root);
            _services = ss;
        }

        /// <summary>
        /// Name lookup expects the full "Service.Command" form; an unknown name throws
        /// ArgumentException.
        /// </summary>
        public Command this[string name]
        {
            get
            {
                Command cmd;
                if (Services.CommandsByName.TryGetValue(name, out cmd))
                    return cmd;
                else throw new ArgumentException(string.Format("unknown command with name {0} in file {1}", name, _xmlFile));
            }
        }

        /// <summary>
        /// The id is the 16-bit FullId: the service id in the high byte and the command id in the
        /// low byte.
        /// </summary>
        public Command this[ushort id]
        {
            get
            {
                Command cmd;
                if (Services.CommandsById.TryGetValue(id, out cmd))
                    return cmd;
                else throw new ArgumentException(string.Format("unknown command with id 0X{0:X4} in file {1}", id, _xmlFile));
            }
        }

        /// <summary>
        /// One command element. Id, name and input are required attributes, so a missing one makes
        /// the dictionary indexer throw. Output is optional.
        /// </summary>
        public class Command : XmlConfig
        {
            public byte Id;
            public string Name;
            public Type InputType;
            public Type OutputType;
            public ServicePacket.BodyType InputBodyType;
            public ServicePacket.BodyType OutputBodyType;
            public ICommandHandler Handler { get; set; }

            public byte ServiceId;
            public string ServiceName;

            public ushort FullId;
            public string FullName;
            public string FullInfo;
            public long Timeout;

            public List<string> Namespaces;

            public Command(List<string> namespaces)
            {
                Namespaces = namespaces;
            }

            public override void Read(XElement element)
            {
                base.Read(element);
                // Ids are written in hex, so "1A" parses to 26.
                Id = byte.Parse(Attrs["id"], System.Globalization.NumberStyles.HexNumber);
                Name = Attrs["name"];
                InputType = Util.GetType(Attrs["input"], Namespaces);
                string outtype;
                Attrs.TryGetValue("output", out outtype);
                // Without an output attribute, OutputType stays null and OutputBodyType stays
                // None, which makes the command one-way.
                if (!string.IsNullOrEmpty(outtype))
                {
                    OutputType = Util.GetType(Attrs["output"], Namespaces);
                    OutputBodyType = GuessType(OutputType);
                }
                InputBodyType = GuessType(InputType);
                Timeout = GetTimeout(Attrs);
            }

            /// <summary>
            /// SendPacketAsync and Request read this to decide whether to register a callback and
            /// wait for a reply.
            /// </summary>
            public bool NeedResponse { get { return OutputType != null; } }
        }

        public class Service : XmlConfig
        {
            public byte Id;
            public string Name;
            public List<string> Namespaces;
            public Dictionary<byte, Command> Commands= new Dictionary<byte, Command>();
            public long Timeout;

            public Service(List<string> namespaces)
            {
                Namespaces = namespaces;
            }

            public override void Read(XElement element)
            {
                base.Read(element);
                Id = byte.Parse(Attrs["id"], System.Globalization.NumberStyles.HexNumber);
                Name = Attrs["name"];
                Timeout = GetTimeout(Attrs);

                foreach (XElement cmdElem in element.Elements("command"))
                {
                    var cmd = new Command(Namespaces);
                    cmd.Read(cmdElem);
                    // A later command with an id already seen in this service is logged and
                    // skipped.
                    if (Commands.ContainsKey(cmd.Id))
                    {
                        Log.GetLogger().WarnFormat("duplicate command {0:X2}/{1}", cmd.Id, cmd.Name);
                        continue;
                    }
                    Commands.Add(cmd.Id, cmd);
                }
            }
        }

        /// <summary>
        /// Root element: it owns all services and the two flat lookup tables built from their
        /// commands.
        /// </summary>
        public class ServiceSet : XmlConfig
        {
            public Dictionary<byte, Service> Services = new Dictionary<byte, Service>();
            public Dictionary<ushort, Command> CommandsById= new Dictionary<ushort, Command>();
            public Dictionary<string, Command> CommandsByName= new Dictionary<string, Command>();
            public List<string> Namespaces= new List<string>();
            public long Timeout;
            public override void Read(XElement element)
            {
                base.Read(element);
                string ns;
                if (Attrs.TryGetValue("namespaces", out ns))
                {
                    // Namespaces come as one '|'-separated attribute, and the same list is shared
                    // with every service and command for type lookup.
                    Namespaces = ns.Split('|').ToList();
                }
                Timeout = GetTimeout(Attrs);
                long rootTimeout = Timeout != InvalidTimeout ? Timeout : DefaultTimeout;

                foreach (XElement svcElem in element.Elements("service"))
                {
                    var svc = new Service(Namespaces);
                    svc.Read(svcElem);
                    // For example, with no service timeout and a root timeout of 5000, the
                    // service's commands default to 5000.
                    long serviceTimeout = svc.Timeout != InvalidTimeout ? svc.Timeout : rootTimeout;
                    if (Services.ContainsKey(svc.Id))
                    {
                        Log.GetLogger().WarnFormat("duplicate command {0:X2}/{1}", svc.Id, svc.Name);
                        continue;
                    }
                    Services.Add(svc.Id, svc);
                    foreach (KeyValuePair<byte, Command> cmdPair in svc.Commands)
                    {
                        var cmd = cmdPair.Value;
                        // Service 0x01 with command 0x02 gives 0x0102, FullName "Svc.Cmd" and
                        // FullInfo "[0102]Svc.Cmd".
                        ushort fullId = (ushort)((svc.Id << 8) + cmd.Id);
                        var fullName = svc.Name + '.' + cmd.Name;
                        var fullInfo = string.Format("[{0:X4}]{1}", fullId, fullName);
                        // The command's own timeout wins; otherwise the service or root value
                        // applies.
                        cmd.Timeout = cmd.Timeout != InvalidTimeout ? cmd.Timeout : serviceTimeout;
                        cmd.ServiceId = svc.Id;
                        cmd.ServiceName = svc.Name;
                        cmd.FullId = fullId;
                        cmd.FullName = fullName;
                        cmd.FullInfo = fullInfo;
                        // The fields above are set first, so a command skipped as a duplicate is
                        // still fully filled in but cannot be looked up.
                        if (CommandsByName.ContainsKey(fullName) || CommandsById.ContainsKey(fullId))
                        {
                            continue;
                        }
                        CommandsById.Add(fullId,cmd);
                        CommandsByName.Add(fullName,cmd);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a CLR type to the body encoding; checks run in order, so a protobuf type that is
        /// also byte[] would count as Protobuf.
        /// </summary>
        public static ServicePacket.BodyType GuessType(Type type)
        {
            if (type == null || type.FullName == "System.Void")
                return ServicePacket.BodyType.None;
            // protobuf-net generated classes implement IExtensible, which marks them for the
            // Protobuf body type.
            if (type.GetInterfaces().Contains(typeof(IExtensible)))
                return ServicePacket.BodyType.Protobuf;
            if (type == typeof(byte[]))
                return ServicePacket.BodyType.Binary;
            if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                return ServicePacket.BodyType.Integer;
            if (type == typeof(string))
                return ServicePacket.BodyType.String;
            if (type == typeof(bool))
                return ServicePacket.BodyType.Boolean;
            if (type == typeof(JSONObject))
                return ServicePacket.BodyType.Json;

            Log.GetLogger().ErrorFormat("unsupported type {0}", type.FullName);
            return ServicePacket.BodyType.None;
        }
    }
}
