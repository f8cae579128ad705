/*
 * Describes a server's identity, its setup from a ServerConfig, start and close, and setup and
 * teardown of its services.
 */
namespace Alvotia.EasySocket.Server.Net
{
    public interface IServer
    {
        string Type { get; }
        int Id { get; }
        string Name { get; }

        int Init(ServerConfig config);

        void Start();

        void Close();

        void InitService();

        void FiniService();
    }
}
