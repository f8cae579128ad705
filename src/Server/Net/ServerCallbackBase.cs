/*
 * Base for callbacks on server-to-server links whose results must reach an end user's connection.
 * ServerClientDispatcher sets UserConnection and UserCachedPacket before the handler runs.
 */
using Alvotia.EasySocket.Common.Net;

namespace Alvotia.EasySocket.Server.Net
{
    public abstract class ServerCallbackBase : CallbackBase
    {
        public ServiceConnection UserConnection { get; set; }
        public ServicePacket UserCachedPacket { get; set; }

        /// <summary>
        /// Answers the user's cached request only if the user is still connected. Both fields are
        /// cleared either way, so a second call does nothing until the dispatcher sets them again.
        /// </summary>
        public void ResponseToPlayer(ushort errorCode, string error)
        {
            if (UserConnection != null && UserConnection.IsConnected)
            {
                this.UserConnection.Response(this.UserCachedPacket, errorCode, error);
            }
            this.UserConnection = null;
            this.UserCachedPacket = null;
        }

        /// <summary>
        /// Unlike the Response methods it leaves the fields set, so one callback can notify the
        /// user several times.
        /// </summary>
        public void NotifyToPlayer(string cmd, object data)
        {
            if (UserConnection != null && UserConnection.IsConnected)
            {
                this.UserConnection.Notify(cmd, data, true, 0);
            }
        }
        public void ResponseToPlayer(object response)
        {
            if (UserConnection != null && UserConnection.IsConnected)
            {
                this.UserConnection.Response(UserCachedPacket, response);
            }
            this.UserConnection = null;
            this.UserCachedPacket = null;
        }

        public void ResponseErrorToPlayer(ushort err)
        {
            if (UserConnection != null && UserConnection.IsConnected)
            {
                this.UserConnection.Response(this.UserCachedPacket, err, null);
            }
            this.UserConnection = null;
            this.UserCachedPacket = null;
        }
    }
}
