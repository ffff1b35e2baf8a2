/*
 * Reads the port from App.config, starts a socket server that uses the TeltaVio service and the
 * line-based HxMessageProtocol, then blocks the calling thread forever.
 */
using System.Configuration;
using System.Threading;
using Sodao.FastSocket.Server;
using Sodao.FastSocket.Server.Messaging;
using RalvaVio.Automation.Library.HxDriverLib;

namespace RalvaVio.Automation.Service
{
    public static class Program
    {
        /// <summary>
        /// Listens on App.config's Port until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            // int.Parse throws when the Port setting is absent or is not a number, so the service
            // does not start.
            int port = int.Parse(ConfigurationManager.AppSettings.Get("Port"));
            SocketServer<HxMessage> server = new SocketServer<HxMessage>(port, new TeltaVio(), new HxMessageProtocol());
            server.Start();
            LogConstant.logger.Print($"[Socket]服务已在端口{port}监听");
            // Main never returns; the tests run it on Task.Run for that reason.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
