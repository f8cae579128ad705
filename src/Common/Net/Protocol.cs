/*
 * Wraps a parsed ServiceFile, exposes its commands by numeric id and by name, and builds
 * ServicePacket objects from received bytes. GuessPacketType picks a command's input type for
 * requests and its output type for any other message type.
 */
using System;
using System.Collections.Generic;

namespace Alvotia.EasySocket.Common.Net
{
    public class Protocol : IProtocol
    {
        public Protocol(ServiceFile files)
        {

            ServiceFile = files;
        }

        public Dictionary<ushort, ServiceFile.Command> Commands => ServiceFile.Services.CommandsById;

        public ushort GetCmdFullId(string cmd)
        {
            return ServiceFile[cmd].FullId;
        }
        
        public ServiceFile.Command Cmd(string cmd)
        {
            return ServiceFile[cmd];
        }

        public ServiceFile.Command Cmd(ushort cmd)
        {
            return ServiceFile[cmd];
        }

        public virtual bool IsTransmitPkg()
        {
            return false;
        }

        public IPacket Deserialize(byte[] buf, int offeset, int size)
        {
            var p = new ServicePacket(this,true);
            p.Deserialize(buf, offeset, size);
            return p;
        }

        /// <summary>
        /// Serialization is left entirely to the packet itself.
        /// </summary>
        public List<ArraySegment<byte>> Serialize(IPacket packet)
        {
            return packet.Serialize();
        }
        public ServiceFile ServiceFile;
        public virtual Type GuessPacketType(ushort cmd, ServicePacket.MessageType msgType)
        {
            var commandInfo = Cmd(cmd);
            return msgType == ServicePacket.MessageType.Request?commandInfo.InputType: commandInfo.OutputType;
        }

        
    }
}
