/*
 * Socket service callbacks that connect the network layer to the connection handler and the
 * dispatcher. A new connection is held by HxTcpHandler and reported as connected, and a disconnect
 * discards it and reports disconnected. Heartbeats are answered on the receiving port and, when
 * the last reported state was disconnected, report connected again. All other messages go to
 * MessageDispatch.Parse. Exceptions in these callbacks are logged and not rethrown.
 */
using System;
using System.Configuration;
using System.Linq;
using TeltaVio.Exceptions;
using Sodao.FastSocket.Server;
using Sodao.FastSocket.Server.Messaging;
using Sodao.FastSocket.SocketBase;
using RalvaVio.Automation.Library.HxDriverLib;
using RalvaVio.Automation.Service.Interface;

namespace RalvaVio.Automation.Service
{
    public class TeltaVio : AbsSocketService<HxMessage>
    {
        private HxTcpHandler m_tcpHandler = HxTcpHandler.GetInstance();
        private IMessageDispatch m_msgDispatch = MessageDispatch.GetInstance();
        /// <summary>
        /// Heartbeat logging is on only when the HBLogs app setting is exactly the lowercase string
        /// "true".
        /// </summary>
        private string hbLogs = "false";
        /// <summary>
        /// One flag for all connections. It records the state last reported to the dispatcher, not
        /// the state of each connection.
        /// </summary>
        private bool isConnected = false;
        public TeltaVio()
        {
            hbLogs = ConfigurationManager.AppSettings.Get("HBLogs");
        }

        public override void OnConnected(IConnection connection)
        {
            base.OnConnected(connection);
            LogConstant.logger.Print("[Socket][Connection]检测到来自" + connection.RemoteEndPoint.ToString() + "的远程连接");
            try
            {
                // If Hold throws, for example on a duplicate connection ID, the dispatcher is not
                // told of the connection and isConnected stays unchanged.
                m_tcpHandler.Hold(connection);
                LogConstant.logger.Print("[Socket][Connection]已连接" + connection.RemoteEndPoint.Address?.ToString());
                m_msgDispatch.OnConnect(true);
                isConnected = true;
            }
            catch (Exception ex)
            {
                LogConstant.logger.Print("[Socket][Exception]" + ex.ToString());
            }
        }

        public override void OnDisconnected(IConnection connection, Exception ex)
        {
            base.OnDisconnected(connection, ex);
            try
            {
                // Connections no longer held are skipped, so nothing is reported for them.
                if (m_tcpHandler.Contains(connection.ConnectionID))
                {
                    LogConstant.logger.Print("[Socket][Connection]即将断开连接: " + connection.RemoteEndPoint.ToString() + " ConnectionID = " + connection.ConnectionID.ToString());
                    // Discard blocks until the connection reports inactive.
                    m_tcpHandler.Discard(connection.ConnectionID);
                    LogConstant.logger.Print("[Socket][Connection]已断开与" + connection.RemoteEndPoint.ToString() + "的远程连接");
                    m_msgDispatch.OnConnect(false);
                    isConnected = false;
                }
            }
            catch (Exception ex1)
            {
                LogConstant.logger.Print("[Socket][Exception]" + ex1.ToString());
            }

        }

        public override void OnReceived(IConnection connection, HxMessage message)
        {
            try
            {
                base.OnReceived(connection, message);

                // Heartbeats are answered here and never reach Parse.
                if (HxMessage.MESSAGE_TYPE_HEARTBEAT == message.MessageType)
                {
                    if(!String.IsNullOrEmpty(hbLogs) && hbLogs == "true")
                        LogConstant.logger.Print($"[Socket][Instruction][{message.MessageID}]收到来自{connection.RemoteEndPoint}的心跳包: {message.OriginJSON}");
                    // Replies go to every held connection on the same server port as this one, not
                    // only to the sender.
                    HxTcpHandler.ReplyHeartBeatMessage(message, connection.LocalEndPoint.Port);
                    // A heartbeat that follows a reported disconnect reports connected once, and
                    // later heartbeats skip this step.
                    if(!isConnected)
                    {
                        // If the socket is reconnected, notify to deal with pending commands
                        m_msgDispatch.OnConnect(true);
                        isConnected = true;
                    }
                }
                else 
                {
                    LogConstant.logger.Print($"[Socket][Instruction][{message.MessageID}]收到来自{connection.RemoteEndPoint}指令消息: {message.OriginJSON}");
                    // Parse sends the ACK and any Failed reply itself.
                    m_msgDispatch.Parse(message);
                }
            }
            catch (Exception ex)
            {
                LogConstant.logger.Print("[Exception]" + ex.ToString());
            }
        }

        public override void OnException(IConnection connection, Exception ex)
        {
            base.OnException(connection, ex);
            LogConstant.logger.Print("[Socket][Error]接收消息错误: " + ex.ToString());
        }

    }
}
